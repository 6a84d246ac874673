// Stand-in for the game's RoR2.IInteractable (members have plain defaults so every stand-in implementer compiles).
namespace RoR2
{
    public interface IInteractable
    {
        string GetContextString(Interactor activator) => null;

        Interactability GetInteractability(Interactor activator) => Interactability.Disabled;

        void OnInteractionBegin(Interactor activator)
        {
        }

        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;

        bool ShouldShowOnScanner() => true;

        bool ShouldProximityHighlight() => true;
    }
}
