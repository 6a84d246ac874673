// Stand-in for MonoMod.Cil.ILContext: the method being edited, here with an empty body (no IL is read from the game's stand-ins).
using MethodBase = System.Reflection.MethodBase;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public ILContext(MethodBase method)
        {
            Method = new MethodDefinition(method?.Name ?? "", MethodAttributes.Static, new TypeReference("System", "Void", null, null));
        }

        public MethodDefinition Method { get; }
        public MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Body.Instructions;

        public void Invoke(Manipulator manipulator) => manipulator(this);
    }
}
