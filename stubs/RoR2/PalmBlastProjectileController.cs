// Stand-in for the game's PalmBlastProjectileController (global namespace; Seeker's Palm Blast): plain values, no game rules.
using RoR2;
using UnityEngine;

public class PalmBlastProjectileController : MonoBehaviour
{
    public CharacterBody ownerBody;
    public SeekerController seekerController;

    public void Init(CharacterBody body) => ownerBody = body;

    private bool IncreaseCharactersHit(bool isSpecialEnemy) => false;

    private void ApplyDamageToEnemy(GameObject overlappedObject)
    {
    }

    private void ApplyHealingToAlly(GameObject overlappedObject)
    {
    }
}
