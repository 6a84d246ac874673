// Stand-in for the game's ChefController (global namespace; the code finds it by that name): plain values, no game rules.
using RoR2.Skills;
using UnityEngine;

public class ChefController : MonoBehaviour
{
    private static int maxIceCubesToFire = 3;
    public SkillDef primarySkillOverrideDef;
    public SkillDef secondarySkillOverrideDef;
    public SkillDef secondaryAltSkillOverrideDef;
    public SkillDef utilitySkillOverrideDef;
    public SkillDef utilityAltSkillOverrideDef;
    public bool isYesChefBeingConsumed;
    public bool isInYesChef;
}
