// Stand-in for the game's RoR2.UI.LoadoutPanelController: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.UI
{
    /// <summary>
    /// Rows here ignore the skill slot and Rebuild creates nothing, unlike the game, whose loadout
    /// rows hold buttons for each skill choice.
    /// </summary>
    public class LoadoutPanelController : MonoBehaviour
    {
        private class Row
        {
            public readonly LoadoutPanelController owner;

            private Row(LoadoutPanelController owner)
            {
                this.owner = owner;
            }

            public static Row FromSkillSlot(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot) => new Row(owner);
        }

        private readonly List<Row> rows = new List<Row>();

        private void DestroyRows()
        {
            rows.Clear();
        }

        private void Rebuild()
        {
        }
    }
}
