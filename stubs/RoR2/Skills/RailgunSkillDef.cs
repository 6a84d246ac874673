// Stand-in for the game's RoR2.Skills.RailgunSkillDef: plain values, no game rules.
using UnityEngine;

namespace RoR2.Skills
{
    public class RailgunSkillDef : SkillDef
    {
        public Sprite offlineIcon;
    }
}
