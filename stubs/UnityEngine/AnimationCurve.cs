// Stand-in for Unity's UnityEngine.AnimationCurve: keys evaluated by straight lines between them.
namespace UnityEngine
{
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys { get; set; }

        /// <summary>
        /// Values are joined by straight lines that ignore key tangents, unlike Unity, which blends
        /// between keys along their tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time);
            return keys[keys.Length - 1].value;
        }
    }
}
