using RoR2;
using UnityEngine;
namespace Tweaks.Items.Legendary { internal static class ItemScrapRed { internal static void Init() => LegendaryConfigSupport.Register("ScrapRed", c => { }); } }
