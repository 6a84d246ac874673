// Stand-in for the game's RoR2.UI.HUD: plain values, no game rules.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();

        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public SkillIcon[] skillIcons = new SkillIcon[0];
        public CameraRigController cameraRigController;
        public MoneyText lunarCoinText;

        public GameObject targetBodyObject { get; set; }
        public LocalUser localUserViewer { get; set; }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void Update()
        {
        }
    }
}
