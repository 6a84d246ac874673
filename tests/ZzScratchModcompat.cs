using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection; using RoR2; using UnityEngine; using LookingGlass.ItemStatsNameSpace; using Xunit; using Xunit.Abstractions;
public class ZzScratchModcompat { readonly ITestOutputHelper o; public ZzScratchModcompat(ITestOutputHelper o){this.o=o;}
 [Fact] public void Dump(){ Game.Start();
  var def = ScriptableObject.CreateInstance<ItemDef>(); def.name = "FlatHealth"; ItemCatalog.SetItemDefs(ItemCatalog.allItemDefs.Append(def).ToArray());
  var idx = ItemCatalog.FindItemIndex("FlatHealth"); o.WriteLine("idx "+idx);
  var native = new ItemStatsDef { calculateValues = (_, count) => new List<float> { 25f * count } }; native.descriptions.Add("Health: "); native.measurementUnits.Add("");
  ItemDefinitions.allItemDefinitions[(int)idx] = native;
  var m = typeof(ItemStats).GetMethod("GetItemStatsFormatted"); var args = new object[]{native, 3, "X", null};
  var ok = Tweaks.ModCompatibility.LookingGlassStatRegistry.TryFormatItem("X", args, m, out var r); o.WriteLine(ok+" ["+r+"]");
  var list=(IList)typeof(Tweaks.ModCompatibility.LookingGlassStatRegistry).GetField("ContextDefinitions",BindingFlags.NonPublic|BindingFlags.Static).GetValue(null);
  foreach(var d in list){ var t=d.GetType(); var item=(Func<ItemIndex>)t.GetField("Item",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(d); if(item()==idx) o.WriteLine("match "+item.Method.DeclaringType+" "+item.Target);} 
  string t1="A"; ItemStats.GetItemStatsFormatted(native, 3, ref t1, null); o.WriteLine("off ["+t1+"]");
  Config.ConfigManager.SettingsFile("Items - 01 Common - Bison Steak").TryGetEntry("Items - 01 Common - Bison Steak","Enabled", out BepInEx.Configuration.ConfigEntry<bool> en); en.Value=true;
  string t2="A"; ItemStats.GetItemStatsFormatted(native, 3, ref t2, null); o.WriteLine("on ["+t2+"]"); en.Value=false;
 } }
