// Stand-in for the game's RoR2.UI.CrosshairUtils: plain values, no game rules.
using System;
using UnityEngine;

namespace RoR2.UI
{
    public static class CrosshairUtils
    {
        public enum OverridePriority { Sprint, Skill, PrioritySkill }

        public class OverrideRequest : IDisposable
        {
            public readonly CharacterBody body;
            public readonly GameObject prefab;
            public readonly OverridePriority priority;

            public OverrideRequest(CharacterBody body, GameObject prefab, OverridePriority priority)
            {
                this.body = body;
                this.prefab = prefab;
                this.priority = priority;
            }

            /// <summary>
            /// Does nothing in this stub, whereas in the game disposing withdraws this crosshair
            /// override from the body.
            /// </summary>
            public void Dispose()
            {
            }
        }

        public static OverrideRequest RequestOverrideForBody(CharacterBody body, GameObject crosshairPrefab, OverridePriority priority)
        {
            return new OverrideRequest(body, crosshairPrefab, priority);
        }
    }
}
