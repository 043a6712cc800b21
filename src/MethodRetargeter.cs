/*
 * Retargets calls listed in MethodRetargets, reusing the base class's matching and resolution but
 * replacing its IL rewrite. The deferred edit acts only when the original call has a receiver and
 * the replacement is an instance method; it spills arguments and receiver into locals and reloads
 * them in a new order before changing the operand.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Linq;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class MethodRetargeter : MemberReferenceReplacer
	{
		protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
		{
			get { return updateContext.Configuration.MethodRetargets; }
		}

		protected override void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig replacement, Context context, MethodDefinition resolvedReplacement, Instruction inst)
		{
			PostProcessors.Add(() =>
			{
				var body = MethodBodyFrom(context);
				// A static original or static replacement leaves the instruction unchanged, and no
				// validation runs in this override.
				if (!methodReference.HasThis || resolvedReplacement.IsStatic)
					return;

				var il = body.GetILProcessor();
				var tempVars = PopArgumentsFromStack(methodReference, inst, il);
				var callTargetVar = PopCallTargetReferenceFromStack(methodReference, inst, il);

				// Example: with receiver r and arguments a0, a1, tempVars is [a1, a0] and the
				// reload pushes a1, r, a0, so a1 becomes the new receiver. Only indexes 0 and 1
				// are read, so an original with fewer than two parameters throws.
				il.InsertBefore(inst, il.Create(OpCodes.Ldloc, tempVars[1]));
				il.InsertBefore(inst, il.Create(OpCodes.Ldloc, callTargetVar));
				il.InsertBefore(inst, il.Create(OpCodes.Ldloc, tempVars[0]));
				inst.Operand = updateContext.Assembly.MainModule.Import(resolvedReplacement);
			});
		}

		static VariableDefinition PopCallTargetReferenceFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
		{
			// The receiver is stored in a local typed as the original declaring type, after the
			// arguments above it have been spilled.
			return PopFromStackStoringInLocalVar(methodReference.DeclaringType, inst, il, "newTarget");
		}
	}
}
