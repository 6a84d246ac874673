/*
 * Sets up Alien Head with multiplicative cooldown reduction and an option that moves it into the
 * uncommon tier. The cooldown setting feeds `Factor`, which replaces the native 0.75 literal in
 * `RecalculateStats`. `StatValue` reports the combined reduction from `Remaining`. Once the game
 * has loaded, the rarity option rewrites the item's tier and its pickup colours and droplet.
 * `RecolourIcon` then finds the icon, either directly or through an addressable load. `ApplyIcon`
 * builds a copy in which warm lens pixels take the uncommon tier's hue. That copy is installed on
 * the item and the pickup before the transmutation groups are rebuilt.
 */
namespace Tweaks.Items.Legendary;
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using AsyncStatus = UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus;
using TU = RaldaLio.ReflectionTools;
using UN = Tweaks.Items.Uncommon.UncommonNative;
using UU = Tweaks.Items.Uncommon.UncommonItemSupport;
internal static class AlienHead {
    private static UncommonConfig c;
    /// <summary>
    /// Holds a static reference to every generated texture and sprite for the rest of the process.
    /// </summary>
    private static readonly List<UnityEngine.Object> iconAssets = new List<UnityEngine.Object>();
    internal static void Init() {
        c=RareItemSupport.Config("Alien Head","AlienHead");
        c.Pair("Cooldown Reduction (%)",15,15,"Multiplicative skill cooldown reduction. Vanilla: 25% per stack.");
        c.B("Change Rarity To Uncommon",true,"Move Alien Head into uncommon loot pools. Restart to apply. Vanilla: false.");
        // Shows the real combined reduction rather than a linear sum. With 15/15 and two stacks,
        // Remaining is 0.85 × 0.85 = 0.7225, so the displayed value is 27.75%.
        c.StatValue=(key,n,value)=>key=="Cooldown Reduction (%)"?100*(1-Remaining(n)):value;
        c.Literal("RoR2.CharacterBody","RecalculateStats",0.75f,()=>Factor());
        // The rarity is read only here, after load, which is why a restart is needed. The
        // transmutation groups are rebuilt last so that they see the new Tier2 pickup data.
        RoR2Application.onLoad+=()=>{if(c.Active&&c.B("Change Rarity To Uncommon")){c.Item._itemTierDef=ItemTierCatalog.GetItemTierDef(ItemTier.Tier2);PickupDef pickup=PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(c.Item.itemIndex));ItemTierDef tier=ItemTierCatalog.GetItemTierDef(ItemTier.Tier2);if(pickup!=null){pickup.itemTier=ItemTier.Tier2;pickup.baseColor=ColorCatalog.GetColor(tier.colorIndex);pickup.darkColor=ColorCatalog.GetColor(tier.darkColorIndex);pickup.dropletDisplayPrefab=tier.dropletDisplayPrefab;}RecolourIcon(c.Item);PickupTransmutationManager.RebuildPickupGroups();}};
        c.Text(()=>$"Reduce skill cooldowns by {c.V("Cooldown Reduction (%)","%","cIsUtility")}.",()=>"Reduce skill cooldowns.");
    }
    /// <summary>
    /// The sprite is looked up in this order: first the direct `pickupIconSprite` field, then the
    /// asset already loaded behind `pickupIconSpriteReference`, and finally an async load that
    /// recolours on success. The method returns quietly if no reference exists or its runtime key
    /// is not valid.
    /// </summary>
    private static void RecolourIcon(ItemDef item) {
        FieldInfo spriteField=TU.Field(typeof(ItemDef),"pickupIconSprite");
        Sprite directSource=spriteField?.GetValue(item) as Sprite;
        if(directSource){ApplyIcon(item,directSource);return;}
        FieldInfo referenceField=TU.Field(typeof(ItemDef),"pickupIconSpriteReference");
        AssetReferenceT<Sprite> reference=referenceField?.GetValue(item) as AssetReferenceT<Sprite>;
        if(reference==null||!reference.RuntimeKeyIsValid())return;
        Sprite loadedSource=reference.Asset as Sprite;
        if(loadedSource is not null){ApplyIcon(item,loadedSource);return;}
        // The reference's existing operation handle is reused when it is valid, so a second load
        // is not started on the same `AssetReference`.
        AsyncOperationHandle<Sprite> operation=reference.OperationHandle.IsValid()?reference.OperationHandle.Convert<Sprite>():reference.LoadAssetAsync();
        operation.Completed+=completed=>{if(completed.Status==AsyncStatus.Succeeded&&completed.Result)ApplyIcon(item,completed.Result);};
    }
    /// <summary>
    /// The source texture is copied through a temporary render texture so that its pixels can be
    /// read back. Only the sprite's rect is read into a new RGBA32 texture. Each matching pixel is
    /// recoloured, and the result is installed on both the `ItemDef` and the `PickupDef`. On an
    /// exception the partly built texture is destroyed and a warning is logged. The `finally` block
    /// always restores the previous active render texture.
    /// </summary>
    private static void ApplyIcon(ItemDef item,Sprite source) {
        RenderTexture temporary=null;
        RenderTexture previous=RenderTexture.active;
        Texture2D replacement=null;
        try{
            Rect texRect=source.textureRect;
            // The temporary texture is sized to the whole source texture because `textureRect` is
            // given in that texture's coordinates, which can be an atlas.
            temporary=RenderTexture.GetTemporary((int)source.texture.width,(int)source.texture.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
            Graphics.Blit(source.texture,temporary);
            RenderTexture.active=temporary;
            replacement=new Texture2D((int)texRect.width,(int)texRect.height,TextureFormat.RGBA32,false);
            // `ReadPixels` reads from `RenderTexture.active`, so the assignment just above it must
            // come first.
            replacement.ReadPixels(texRect,0,0);
            Color[] pixels=replacement.GetPixels();
            // Only the target hue is used. Each recoloured pixel keeps its own saturation, value
            // and alpha.
            Color.RGBToHSV(ColorCatalog.GetColor(ItemTierCatalog.GetItemTierDef(ItemTier.Tier2).colorIndex),out float targetHue,out float targetSaturation,out float targetValue);
            for(int i=0;i<pixels.Length;i++){
                Color pixel=pixels[i];Color.RGBToHSV(pixel,out float hue,out float saturation,out float value);
                // A pixel counts as a warm lens pixel when it is visible, has at least 0.35
                // saturation, has red at least 1.25× green and 1.15× blue, and has a hue in the
                // red band, which wraps past 1.0. For example, (0.8, 0.3, 0.2) has hue ≈0.03 and
                // saturation 0.75, so it is recoloured.
                bool warmLensPixel=pixel.a>0&&saturation>=.35f&&pixel.r>=pixel.g*1.25f&&pixel.r>=pixel.b*1.15f&&(hue<=.12f||hue>=.95f);
                if(!warmLensPixel)continue;
                Color recoloured=Color.HSVToRGB(targetHue,saturation,value);recoloured.a=pixel.a;pixels[i]=recoloured;
            }
            replacement.SetPixels(pixels);replacement.Apply();replacement.name="melreVexAlienHeadUncommonIcon";
            // The centre pivot and the source's pixels-per-unit keep the new sprite at the
            // original on-screen size.
            Sprite replacementSprite=Sprite.Create(replacement,new Rect(0,0,replacement.width,replacement.height),new Vector2(.5f,.5f),source.pixelsPerUnit);
            replacementSprite.name=replacement.name;iconAssets.Add(replacement);iconAssets.Add(replacementSprite);
            TU.Field(typeof(ItemDef),"pickupIconSprite")?.SetValue(item,replacementSprite);
            FieldInfo itemReferenceField=TU.Field(typeof(ItemDef),"pickupIconSpriteReference");
            // The addressable reference is replaced with an instance built from an empty string,
            // so that the old asset key no longer points at the original icon.
            if(itemReferenceField!=null)itemReferenceField.SetValue(item,Activator.CreateInstance(itemReferenceField.FieldType,""));
            PickupDef pickupDef=PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex));
            if(pickupDef!=null){
                TU.Field(typeof(PickupDef),"iconTexture")?.SetValue(pickupDef,replacement);
                TU.Field(typeof(PickupDef),"iconSprite")?.SetValue(pickupDef,replacementSprite);
                FieldInfo pickupReferenceField=TU.Field(typeof(PickupDef),"iconSpriteReference");
                if(pickupReferenceField!=null)pickupReferenceField.SetValue(pickupDef,Activator.CreateInstance(pickupReferenceField.FieldType,""));
            }
        }
        catch(Exception exception){if(replacement)UnityEngine.Object.Destroy(replacement);RaldaLio.Log.Warning("Alien Head icon recolour failed: "+exception);}
        finally{RenderTexture.active=previous;if(temporary)RenderTexture.ReleaseTemporary(temporary);}
    }
    /// <summary>
    /// The first-stack factor is multiplied by the per-stack factor raised to (n−1), and each
    /// factor is clamped to [0,1]. A count of zero or less returns 1, meaning no reduction. With
    /// defaults, three stacks give 0.85³ ≈ 0.614.
    /// </summary>
    private static float Remaining(int n)=>n<=0?1:Mathf.Clamp01(1-c.F("Cooldown Reduction (%)")/100)*Mathf.Pow(Mathf.Clamp01(1-c.F("Cooldown Reduction (%) Per Stack")/100),n-1);
    /// <summary>
    /// Returns the n-th root of `Remaining`, so n multiplications of this factor equal
    /// `Remaining(n)`. Two stacks give √0.7225 = 0.85. The count is raised to at least 1 to avoid
    /// dividing by zero.
    /// </summary>
    private static float Factor(){int n=Math.Max(1,c.Count(UN.Body));return Mathf.Pow(Remaining(n),1f/n);}
}
