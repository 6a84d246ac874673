// Stand-in for Unity's UnityEngine.ParticleSystem: settings are plain values, nothing is simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // The module structs write through to this table, as Unity's write through to the system.
        private Dictionary<string, object> values = new Dictionary<string, object>();

        private T Get<T>(string key, T fallback) => values.TryGetValue(key, out object v) ? (T)v : fallback;
        private void Set(string key, object value) => values[key] = value;
        internal override void OnCloned() => values = new Dictionary<string, object>(values);

        /// <summary>
        /// Starts false and changes only through Play and Stop; playOnAwake is stored but never
        /// starts the system, whereas Unity plays such a system when it is enabled.
        /// </summary>
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);

        /// <summary>
        /// withChildren is ignored and only this system's flag is set; Unity also plays child
        /// particle systems.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
        /// <summary>
        /// Does nothing; Unity emits count particles at once.
        /// </summary>
        public void Emit(int count) { }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) => this.s = s;

            public bool loop { get => s.Get("loop", true); set => s.Set("loop", value); }
            public bool playOnAwake { get => s.Get("playOnAwake", true); set => s.Set("playOnAwake", value); }
            public float duration { get => s.Get("duration", 5f); set => s.Set("duration", value); }
            public int maxParticles { get => s.Get("maxParticles", 1000); set => s.Set("maxParticles", value); }
            public MinMaxCurve startLifetime { get => s.Get("startLifetime", new MinMaxCurve(5f)); set => s.Set("startLifetime", value); }
            public MinMaxCurve startSpeed { get => s.Get("startSpeed", new MinMaxCurve(5f)); set => s.Set("startSpeed", value); }
            public MinMaxCurve startSize { get => s.Get("startSize", new MinMaxCurve(1f)); set => s.Set("startSize", value); }
            public MinMaxGradient startColor { get => s.Get("startColor", new MinMaxGradient(Color.white)); set => s.Set("startColor", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get("simulationSpace", ParticleSystemSimulationSpace.Local); set => s.Set("simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get("scalingMode", ParticleSystemScalingMode.Local); set => s.Set("scalingMode", value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) => this.s = s;

            public bool enabled { get => s.Get("emission.enabled", true); set => s.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => s.Get("rateOverTime", new MinMaxCurve(10f)); set => s.Set("rateOverTime", value); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) => this.s = s;

            public bool enabled { get => s.Get("shape.enabled", true); set => s.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => s.Get("shapeType", ParticleSystemShapeType.Cone); set => s.Set("shapeType", value); }
            public float angle { get => s.Get("angle", 25f); set => s.Set("angle", value); }
            public float radius { get => s.Get("radius", 1f); set => s.Set("radius", value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;

            public bool enabled { get => s.Get("colorOverLifetime.enabled", false); set => s.Set("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => s.Set("colorOverLifetime.color", value); }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem s;
            internal ColorBySpeedModule(ParticleSystem s) => this.s = s;

            public bool enabled { get => s.Get("colorBySpeed.enabled", false); set => s.Set("colorBySpeed.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorBySpeed.color", new MinMaxGradient(Color.white)); set => s.Set("colorBySpeed.color", value); }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem s;
            internal TrailModule(ParticleSystem s) => this.s = s;

            public bool enabled { get => s.Get("trails.enabled", false); set => s.Set("trails.enabled", value); }
            public MinMaxGradient colorOverLifetime { get => s.Get("trails.colorOverLifetime", new MinMaxGradient(Color.white)); set => s.Set("trails.colorOverLifetime", value); }
            public MinMaxGradient colorOverTrail { get => s.Get("trails.colorOverTrail", new MinMaxGradient(Color.white)); set => s.Set("trails.colorOverTrail", value); }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; color = colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradientMin = gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradient = gradientMin = min; gradientMax = max; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
