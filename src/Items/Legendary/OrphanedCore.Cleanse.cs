using System.Collections.Generic;
using RoR2;

namespace Tweaks.Items.Legendary;

internal static partial class OrphanedCore {
    /// <summary>
    /// Cleanses negative effects (debuffs, damage over time, stun) from the owner, Buddy and every
    /// ally of the owner's team within the "Cleanse Radius" of Buddy.
    /// </summary>
    private static void Cleanse(CharacterBody buddy,CharacterBody owner,int stacks){
        float radius=c.Total("Cleanse Radius",stacks);var targets=new HashSet<CharacterBody>{owner,buddy};
        if(owner.teamComponent)foreach(TeamComponent member in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex)){var body=member?member.body:null;if(body&&(body.corePosition-buddy.corePosition).sqrMagnitude<=radius*radius)targets.Add(body);}
        foreach(CharacterBody body in targets)if(body&&body.healthComponent&&body.healthComponent.alive)CleanseSystem.CleanseBodyServer(body,true,false,false,true,true,false);
    }
}
