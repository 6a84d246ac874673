// Stand-in for the game's RoR2.UI.TooltipContent: plain values.
namespace RoR2.UI
{
    public struct TooltipContent
    {
        public string titleToken;
        public string bodyToken;
        public string overrideTitleText;
        public string overrideBodyText;
    }
}
