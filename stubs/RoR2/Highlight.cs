// Stand-in for the game's RoR2.Highlight: plain values, no renderer behind it.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor
        {
            interactive, teleporter, pickup, custom, unavailable
        }

        public Renderer targetRenderer;
        public List<Renderer> targetRendererList;
        public float strength = 1f;
        public HighlightColor highlightColor;
        public Color CustomColor;
        public bool isOn;
        public bool useForPingHighlight = true;

        public void SetTargetRendererList(List<Renderer> renderers)
        {
            targetRendererList = renderers;
        }
    }
}
