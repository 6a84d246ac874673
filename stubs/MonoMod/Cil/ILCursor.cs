// Stand-in for MonoMod.Cil.ILCursor: searches, inserts and removes in the context's instruction list (empty here, so no search matches).
using System;
using System.Linq;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public class ILCursor
    {
        int index;
        bool pastMatch;

        public ILCursor(ILContext context)
        {
            Context = context;
        }

        public ILContext Context { get; }
        public int Index { get => index; set { index = value; pastMatch = false; } }
        public Instruction Next => index < Instrs.Count ? Instrs[index] : null;
        Collection<Instruction> Instrs => Context.Instrs;

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            // After a match with MoveType.Before the cursor sits on it, so the next search starts one further.
            for (int i = pastMatch ? index + 1 : index; i + predicates.Length <= Instrs.Count; i++)
            {
                if (!Enumerable.Range(0, predicates.Length).All(k => predicates[k](Instrs[i + k]))) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                pastMatch = moveType == MoveType.Before;
                return true;
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Emit(opcode, null);

        public ILCursor Emit(OpCode opcode, object operand)
        {
            var instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = opcode;
            instruction.Operand = operand;
            Instrs.Insert(index, instruction);
            Index = index + 1;
            return this;
        }

        /// <summary>
        /// This stub emits a plain call to the delegate's method and drops its target; MonoMod's
        /// EmitDelegate also keeps closures and instance delegates working.
        /// </summary>
        public ILCursor EmitDelegate<T>(T cb) where T : Delegate => Emit(OpCodes.Call, cb.Method);

        public ILCursor Remove()
        {
            Instrs.RemoveAt(index);
            Index = index;
            return this;
        }
    }
}
