// Stand-in for the game's RoR2.UI.TooltipProvider: plain values; text comes from the language lookup.
using UnityEngine;

namespace RoR2.UI
{
    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string bodyToken = "";
        public string overrideTitleText = "";
        public string overrideBodyText = "";

        public string bodyText => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;

        public void SetContent(TooltipContent tooltipContent)
        {
            titleToken = tooltipContent.titleToken;
            bodyToken = tooltipContent.bodyToken;
            overrideTitleText = tooltipContent.overrideTitleText;
            overrideBodyText = tooltipContent.overrideBodyText;
        }
    }
}
