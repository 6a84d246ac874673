// Stand-in for MonoMod.Cil.ILPatternMatchingExt: the Match* tests on one Cecil instruction.
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public static class ILPatternMatchingExt
    {
        public static bool MatchCall(this Instruction instr, Type type, string name) => instr.OpCode == OpCodes.Call && Is(instr.Operand, type.FullName, name);
        public static bool MatchCallvirt<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Callvirt && Is(instr.Operand, typeof(T).FullName, name);
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && Is(instr.Operand, typeof(T).FullName, name);
        public static bool MatchLdfld(this Instruction instr, string typeFullName, string name) => instr.OpCode == OpCodes.Ldfld && Is(instr.Operand, typeFullName, name);
        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.MatchLdfld(typeof(T).FullName, name);
        public static bool MatchStfld(this Instruction instr, string typeFullName, string name) => instr.OpCode == OpCodes.Stfld && Is(instr.Operand, typeFullName, name);
        public static bool MatchLdsfld(this Instruction instr, string typeFullName, string name) => instr.OpCode == OpCodes.Ldsfld && Is(instr.Operand, typeFullName, name);
        public static bool MatchLdsfld<T>(this Instruction instr, string name) => instr.MatchLdsfld(typeof(T).FullName, name);
        public static bool MatchMul(this Instruction instr) => instr.OpCode == OpCodes.Mul;
        public static bool MatchLdloc(this Instruction instr, int index) => instr.MatchLdloc(out int found) && found == index;

        public static bool MatchLdcR4(this Instruction instr, out float value)
        {
            value = instr.OpCode == OpCodes.Ldc_R4 ? (float)instr.Operand : 0f;
            return instr.OpCode == OpCodes.Ldc_R4;
        }

        public static bool MatchLdloc(this Instruction instr, out int index)
        {
            var code = instr.OpCode.Code;
            index = code >= Code.Ldloc_0 && code <= Code.Ldloc_3 ? code - Code.Ldloc_0 : instr.Operand is VariableDefinition v && (code == Code.Ldloc || code == Code.Ldloc_S) ? v.Index : -1;
            return index >= 0;
        }

        // Cecil writes nested types as Outer/Inner where reflection writes Outer+Inner.
        static bool Is(object operand, string typeFullName, string name) => operand is MemberReference member && member.Name == name && member.DeclaringType.FullName == typeFullName.Replace('+', '/');
    }
}
