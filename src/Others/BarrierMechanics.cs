/*
 * Reworks barrier through three hooks, which are installed only if Enabled was on at startup. A
 * transpiler on HealthComponent.TakeDamageProcess replaces the subtraction that computes damage
 * left over after barrier with GateSpill, and passes the one-shot-protection check through
 * GateBeforeOSP. A finalizer on CharacterBody.RecalculateStats recomputes maxBarrier with
 * Capacity, and a postfix on GetBarrierDecayRate replaces the rate with DecayRate. Settings are
 * read on each call, and a settings-change event recalculates every body so that capacity follows
 * at once. Formula parses the custom decay text into delegates that are cached by text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Others
{
	/// <summary>Optional barrier changes: damage gate, maximum capacity and decay rate.</summary>
	internal static class BarrierMechanics
	{
		internal enum DecayMode { Vanilla, VanillaScaled, PreCollective, CustomFormula }
		private const string Section = "Other - Barrier Mechanics";
		private static readonly PropertyInfo maxBarrierProperty = ReflectionTools.Property(typeof(CharacterBody), "maxBarrier");
		private static ConfigEntry<bool> enabled, gate, limitGate, preCurse;
		private static ConfigEntry<float> gateLimit, maximum, multiplier;
		private static ConfigEntry<DecayMode> decay;
		private static ConfigEntry<string> formula;
		/// <summary>
		/// Built on first use from the property's setter, which may be non-public, and then reused
		/// on every stats pass.
		/// </summary>
		private static Action<CharacterBody, float> setMaxBarrier;
		private static void SetMaxBarrier(CharacterBody body, float value)
		{
			if (setMaxBarrier == null) {
				MethodInfo setter = maxBarrierProperty.GetSetMethod(true);
				// A typed delegate avoids reflection on each call; if the setter cannot bind to
				// this signature, each call falls back to MethodInfo.Invoke.
				try { setMaxBarrier = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), setter); }
				catch (ArgumentException) { setMaxBarrier = (b, v) => setter.Invoke(b, new object[] { v }); }
			}
			setMaxBarrier(body, value);
		}
		/// <summary>
		/// enabled is null until Init binds it, so any caller that runs earlier sees the feature as
		/// off.
		/// </summary>
		private static bool active => enabled != null && ConfigManager.Get(enabled);
		internal static bool UsesPreCurseMaximum => active && ConfigManager.Get(preCurse);

		internal static void Init()
		{
			enabled = ConfigManager.BindStartupBool(Section, "Enabled", true, "Enable general barrier changes. Restart to apply.");
			gate = ConfigManager.BindBool(Section, "Barrier Gates HP", true,
				"Damage that breaks existing barrier cannot spill into shield or health. The next hit can damage the remaining pools normally. Vanilla: False.");
			limitGate = ConfigManager.BindBool(Section, "Limit Barrier Gating Damage", true,
				"Hits exceeding the configured multiple of current barrier bypass its gate. Vanilla: no barrier gate.");
			gateLimit = ConfigManager.Bind(Section, "Barrier Gate Maximum Damage Multiplier", 3f,
				new ConfigDescription("Gate only when damage reaching barrier is at most this multiple of its current amount. Exactly this amount still gates.",
					new AcceptableValueRange<float>(1f, 1000000f)));
			maximum = ConfigManager.Bind(Section, "Max Barrier (%)", 100f,
				new ConfigDescription("Maximum barrier as a percentage of maximum combined health and shield. Vanilla: 100%.",
					new AcceptableValueRange<float>(0f, 1000000f)));
			preCurse = ConfigManager.BindBool(Section, "Max Barrier Uses Pre-Curse HP", true,
				"Calculate maximum barrier before HP curse reduces maximum health and shield. Shields already exempt from curse are not counted twice. Vanilla: False.");
			decay = ConfigManager.Bind(Section, "Barrier Decay Formula", DecayMode.Vanilla,
				"Vanilla: current game formula. VanillaScaled: multiply the complete vanilla formula. PreCollective: maxBarrier / 30 per second. CustomFormula: evaluate the custom expression; invalid results fall back to vanilla.");
			multiplier = ConfigManager.Bind(Section, "Barrier Decay Multiplier", 0.5f,
				new ConfigDescription("Multiplier for the complete vanilla barrier decay rate, used only by VanillaScaled mode.",
					new AcceptableValueRange<float>(0f, 1000000f)));
			formula = ConfigManager.Bind(Section, "Custom Barrier Decay Formula", "maxBarrier / 30 * (0.5 + 2.5 * barrier / maxBarrier)",
				"Barrier lost per second in CustomFormula mode. Variables: barrier (current), maxBarrier (capacity). Supports numbers, +, -, *, /, ^, parentheses, min(a,b), max(a,b), abs(a), and clamp(value,min,max). Negative, non-finite or invalid results use vanilla decay.");
			// Enabled is a startup setting: when it is off, nothing is patched and the other
			// settings have no effect.
			if (!enabled.Value) return;
			// Checked before any patch so that a missing setter fails Init once instead of failing
			// inside every RecalculateStats.
			if (maxBarrierProperty?.GetSetMethod(true) == null) throw new MissingMemberException("CharacterBody.maxBarrier setter unavailable.");
			var harmony = new Harmony("quameTia.sybeVia.BarrierMechanics");
			harmony.Patch(ReflectionTools.Method(typeof(HealthComponent), "TakeDamageProcess"), null, null, new HarmonyMethod(typeof(BarrierMechanics), nameof(DamageIL)));
			harmony.Patch(ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), finalizer: new HarmonyMethod(typeof(BarrierMechanics), nameof(FinalizeStats)));
			harmony.Patch(ReflectionTools.Method(typeof(HealthComponent), "GetBarrierDecayRate"), postfix:new HarmonyMethod(typeof(BarrierMechanics), nameof(AfterDecay)));
			ConfigManager.EffectiveSettingsChanged += RefreshStats;
			Log.Info("Barrier mechanics: gate, maximum capacity and decay hooks installed.");
		}
		/// <summary>
		/// Multiplies health by the curse factor (never less than 1) only when computing before
		/// curse, and shield likewise only if shields are cursed; negative pools and percents count
		/// as 0. Example: health 100, shield 50, factor 2, shields not cursed, before curse, 100%
		/// gives (200 + 50) × 100 / 100 = 250.
		/// </summary>
		internal static float Capacity(float health,float shield,float curseFactor,bool shieldsCursed,bool beforeCurse,float percent)
		{
			float f=Math.Max(1f,curseFactor);
			return (Math.Max(0f,health)*(beforeCurse?f:1f)+Math.Max(0f,shield)*(beforeCurse&&shieldsCursed?f:1f))*Math.Max(0f,percent)/100f;
		}
		/// <summary>
		/// Returns 0, so nothing reaches shield or health, when gating is on, barrier is positive
		/// and, if limited, damage is at most barrier × limit. Otherwise it returns the plain
		/// damage minus barrier. With barrier 40 and limit 3, damage 120 spills 0, while 121 spills
		/// 81.
		/// </summary>
		internal static float SpillDamage(float damage,float barrier,bool gates,bool limited=false,float limit=3f)=>gates&&barrier>0f&&(!limited||damage<=barrier*limit)?0f:damage-barrier;
		/// <summary>
		/// Takes the same two floats the replaced sub consumed, damage then barrier, and reads
		/// every setting on each hit.
		/// </summary>
		private static float GateSpill(float damage,float barrier)=>SpillDamage(damage,barrier,active&&ConfigManager.Get(gate),ConfigManager.Get(limitGate),ConfigManager.Get(gateLimit));
		/// <summary>
		/// Receives the one-shot-protection bool still on the stack. With gating on and barrier
		/// above 0 it reports not eligible; otherwise it passes the value through.
		/// </summary>
		private static bool GateBeforeOSP(bool eligible,HealthComponent health)=>eligible&&(!(active&&ConfigManager.Get(gate))||!(health.barrier>0f));
		/// <summary>
		/// A finalizer can see whether RecalculateStats threw. Stats are adjusted only on success,
		/// and the exception is returned unchanged so that Harmony rethrows it.
		/// </summary>
		private static Exception FinalizeStats(CharacterBody __instance,Exception __exception)
		{
			if(__exception==null)AfterStats(__instance);
			return __exception;
		}
		private static void AfterStats(CharacterBody __instance)
		{
			if(!active)return;
			float value=Capacity(__instance.maxHealth,__instance.maxShield,__instance.cursePenalty,ShieldMechanics.ShieldIsCurseReduced,ConfigManager.Get(preCurse),ConfigManager.Get(maximum));
			// A non-finite capacity leaves the existing maxBarrier in place.
			if(float.IsNaN(value)||float.IsInfinity(value))return;
			SetMaxBarrier(__instance,value);
			// Only the server trims the current barrier, only downward, and it does so through the
			// networked property.
			if(NetworkServer.active&&__instance.healthComponent&&__instance.healthComponent.barrier>value)__instance.healthComponent.Networkbarrier=value;
		}
		/// <summary>
		/// Recalculating every live body applies changed capacity settings immediately instead of
		/// at each body's next stats pass.
		/// </summary>
		private static void RefreshStats(){foreach(CharacterBody b in CharacterBody.readOnlyInstancesList)if(b)b.RecalculateStats();}
		private static void AfterDecay(HealthComponent __instance,ref float __result)
		{
			if(!active)return;
			float barrier=__instance.barrier,maximum=__instance.fullBarrier;
			__result=DecayRate(ConfigManager.Get(decay),barrier,maximum,__result,ConfigManager.Get(multiplier),ConfigManager.Get(formula),out bool valid);
			// warnedFormula holds the last text that was warned about, so an invalid formula logs
			// once instead of on every call, and logs again only after the text changes.
			if(!valid&&warnedFormula!=ConfigManager.Get(formula)){warnedFormula=ConfigManager.Get(formula);Log.Warning("Invalid custom barrier decay formula or result; using vanilla decay.");}
		}
		/// <summary>
		/// With no capacity, the rate is 0 and counts as valid. A non-finite or negative vanilla
		/// rate is treated as 0 before scaling or fallback. In PreCollective mode, a capacity of
		/// 300 gives 10 per second.
		/// </summary>
		internal static float DecayRate(DecayMode mode,float barrier,float maximum,float vanilla,float scale,string expression,out bool valid)
		{
			valid=true;
			if(maximum<=0f)return 0f;
			float baseline=float.IsNaN(vanilla)||float.IsInfinity(vanilla)?0f:Math.Max(0f,vanilla);
			switch(mode){
				case DecayMode.Vanilla:return baseline;
				case DecayMode.VanillaScaled:return baseline*Math.Max(0f,scale);
				case DecayMode.PreCollective:return maximum/30f;
				case DecayMode.CustomFormula:
					try{
						// Recompiles only when the text changes. The delegate is cleared before
						// compiling, so if Compile throws, the cache keeps the new text with no
						// delegate, and later calls return the fallback without reparsing.
						if(expression!=cachedFormula){cachedFormula=expression;compiledFormula=null;compiledFormula=Formula.Compile(expression);}
						if(compiledFormula==null){valid=false;return baseline;}
						double value=compiledFormula(barrier,maximum);
						// With the default formula, barrier 150 and capacity 300 give 300 / 30 ×
						// (0.5 + 2.5 × 0.5) = 17.5. Results that are NaN, infinite, negative or
						// too large for float fall back to the vanilla rate.
						if(double.IsNaN(value)||double.IsInfinity(value)||value<0d||value>float.MaxValue){valid=false;return baseline;}
						return (float)value;
					}catch(FormatException){valid=false;return baseline;}catch(OverflowException){valid=false;return baseline;}
				default:valid=false;return baseline;
			}
		}
		private static string cachedFormula,warnedFormula;
		private static Func<double,double,double> compiledFormula;
		private static IEnumerable<CodeInstruction> DamageIL(IEnumerable<CodeInstruction> instructions)
		{
			// Copies are edited instead of the incoming instructions, and each copy carries its
			// labels with it.
			List<CodeInstruction> code=instructions.Select(c=>new CodeInstruction(c)).ToList();
			int spills=0,osp=0;
			for(int i=0;i<code.Count;i++)
			{
				CodeInstruction c=code[i];
				// A sub right after loading HealthComponent.barrier computes damage minus barrier;
				// a static call taking two floats consumes the same two stack values.
				if(c.opcode==OpCodes.Sub&&i>0&&code[i-1].operand is FieldInfo f&&f.DeclaringType==typeof(HealthComponent)&&f.Name=="barrier")
				{c.opcode=OpCodes.Call;c.operand=ReflectionTools.Method(typeof(BarrierMechanics),nameof(GateSpill));spills++;}
				yield return c;
				// After the protection check leaves its bool, this pushes argument 0, the
				// HealthComponent of the instance method, and calls GateBeforeOSP to replace that
				// bool.
				if(c.operand is MethodInfo m&&(m.Name=="get_hasOneShotProtection"||(m.DeclaringType==typeof(OneShotProtection)&&m.Name==nameof(OneShotProtection.Eligible))))
				{yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Call,ReflectionTools.Method(typeof(BarrierMechanics),nameof(GateBeforeOSP)));osp++;}
			}
			// Exactly one of each anchor is required; any other count makes patching throw.
			if(spills!=1||osp!=1)throw new InvalidOperationException("Barrier gate anchors changed: spill="+spills+", OSP="+osp);
		}
		/// <summary>
		/// Recursive-descent parser that turns the expression into nested closures over (barrier,
		/// maxBarrier), so text is parsed once and evaluation is only delegate calls. Precedence
		/// runs from Sum, through Product and Unary, down to Atom.
		/// </summary>
		private sealed class Formula
		{
			private readonly string text;
			/// <summary>
			/// pos is the read cursor into text; depth counts active Unary calls in order to cap
			/// nesting.
			/// </summary>
			private int pos,depth;
			private Formula(string text){if(string.IsNullOrWhiteSpace(text)||text.Length>1024)throw new FormatException("Invalid formula length.");this.text=text;}
			/// <summary>
			/// After the top-level sum, only whitespace may remain, so "1 2" is rejected.
			/// </summary>
			internal static Func<double,double,double> Compile(string expression){var p=new Formula(expression);Func<double,double,double> r=p.Sum();p.Skip();if(p.pos!=p.text.Length)throw new FormatException("Unexpected formula text.");return r;}
			private void Skip(){while(pos<text.Length&&char.IsWhiteSpace(text[pos]))pos++;}
			private bool Take(char symbol){Skip();if(pos<text.Length&&text[pos]==symbol){pos++;return true;}return false;}
			/// <summary>
			/// Left-associative: "8 - 2 - 1" parses as (8 - 2) - 1 = 5. Each closure captures its
			/// own left and right, so later loop iterations do not alter earlier closures.
			/// </summary>
			private Func<double,double,double> Sum(){Func<double,double,double> result=Product();while(true){Func<double,double,double> left=result;if(Take('+')){Func<double,double,double> right=Product();result=(b,m)=>left(b,m)+right(b,m);continue;}if(Take('-')){Func<double,double,double> right=Product();result=(b,m)=>left(b,m)-right(b,m);continue;}return result;}}
			private Func<double,double,double> Product(){Func<double,double,double> result=Unary();while(true){Func<double,double,double> left=result;if(Take('*')){Func<double,double,double> right=Unary();result=(b,m)=>left(b,m)*right(b,m);continue;}if(Take('/')){Func<double,double,double> right=Unary();result=(b,m)=>left(b,m)/right(b,m);continue;}return result;}}
			/// <summary>
			/// Power binds tighter than a leading sign and groups to the right: "-2^2" is -(2^2) =
			/// -4, and "2^3^2" is 2^9 = 512. Signs, power exponents and parentheses all pass back
			/// through here, so nesting deeper than 32 levels throws.
			/// </summary>
			private Func<double,double,double> Unary(){if(++depth>32)throw new FormatException("Formula nesting too deep.");try{if(Take('+'))return Unary();if(Take('-')){Func<double,double,double> value=Unary();return (b,m)=>-value(b,m);}Func<double,double,double> left=Atom();if(!Take('^'))return left;Func<double,double,double> right=Unary();return (b,m)=>Math.Pow(left(b,m),right(b,m));}finally{depth--;}}
			private Func<double,double,double> Atom()
			{
				if(Take('('))
				{
					Func<double,double,double> value=Sum();
					if(!Take(')'))throw new FormatException("Missing ).");
					return value;
				}
				Skip();
				if(pos>=text.Length)throw new FormatException("Incomplete formula.");
				int start=pos;
				// Names are letters only and matched without regard to case. A name is a variable
				// unless it is followed by "(", in which case it must be abs, min, max or clamp.
				if(char.IsLetter(text[pos]))
				{
					while(pos<text.Length&&char.IsLetter(text[pos]))pos++;
					string name=text.Substring(start,pos-start);
					if(name.Equals("barrier",StringComparison.OrdinalIgnoreCase))return (b,m)=>b;
					if(name.Equals("maxBarrier",StringComparison.OrdinalIgnoreCase))return (b,m)=>m;
					if(!Take('('))throw new FormatException("Unknown variable.");
					Func<double,double,double> first=Sum();
					if(name.Equals("abs",StringComparison.OrdinalIgnoreCase))
					{if(!Take(')'))throw new FormatException("Expected one argument.");return (b,m)=>Math.Abs(first(b,m));}
					// Names that take two or more arguments are checked only after their arguments
					// parse, so an unknown function is reported last.
					if(!Take(','))throw new FormatException("Expected comma.");
					Func<double,double,double> second=Sum();
					if(name.Equals("clamp",StringComparison.OrdinalIgnoreCase))
					{if(!Take(','))throw new FormatException("Expected three arguments.");Func<double,double,double> third=Sum();if(!Take(')'))throw new FormatException("Missing ).");return (b,m)=>{double low=second(b,m),high=third(b,m);return low>high?double.NaN:Math.Max(low,Math.Min(high,first(b,m)));};}
					if(!Take(')'))throw new FormatException("Expected two arguments.");
					if(name.Equals("min",StringComparison.OrdinalIgnoreCase))return (b,m)=>Math.Min(first(b,m),second(b,m));
					if(name.Equals("max",StringComparison.OrdinalIgnoreCase))return (b,m)=>Math.Max(first(b,m),second(b,m));
					throw new FormatException("Unknown function.");
				}
				while(pos<text.Length&&(char.IsDigit(text[pos])||text[pos]=='.'))pos++;
				if(pos<text.Length&&(text[pos]=='e'||text[pos]=='E')){pos++;if(pos<text.Length&&(text[pos]=='+'||text[pos]=='-'))pos++;while(pos<text.Length&&char.IsDigit(text[pos]))pos++;}
				if(start==pos||!double.TryParse(text.Substring(start,pos-start),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double number))throw new FormatException("Expected a number.");
				return (b,m)=>number;
			}
		}
	}
}
