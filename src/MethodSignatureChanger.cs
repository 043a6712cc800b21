/*
 * Removes configured parameter positions from calls to matching methods. Only call, calli and
 * callvirt operands are handled; a match sets RequireUpdate and queues an edit that clones the
 * reference, drops those parameters, spills every argument into locals and reloads only the kept
 * ones. The call then points at the shortened reference, which must resolve or an exception is
 * thrown.
 */
using System;
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Linq;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	internal class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
	{
		protected override void Visit(MethodReference methodReference, Context context)
		{
			if (context.Role != Role.CallTarget)
				return;
			var candidate = methodReference.AsReferenceSpec();
			var config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(c => c.Matches(candidate));
			if (config == null)
				return;

			var ilCall = (Instruction)context.Data;
			if (ilCall.OpCode.Code != Code.Call && ilCall.OpCode.Code != Code.Calli && ilCall.OpCode.Code != Code.Callvirt)
				return;

			updateContext.RequireUpdate = true;
			PostProcessors.Add(() =>
			{
				var method = methodReference.Clone();
				// Indexes are removed from highest to lowest so earlier removals don't shift later
				// ones; removals {0, 2} on (a, b, c) drop c then a, leaving (b).
				var affectedIndexes = config.Removals.OrderBy(i => i).Reverse().ToList();
				foreach (var index in affectedIndexes)
				{
					method.Parameters.RemoveAt(index);
				}

				var body = ((MethodDefinition)context.Parent.Data).Body;
				var il = body.GetILProcessor();
				var argTempVars = new List<VariableDefinition>();
				// Arguments are stored from last to first, matching stack order; a receiver is not
				// a parameter and stays on the stack. With (a, b, c) and removals {0, 2}, c, b and
				// a are stored, only b's local is kept, and only b is reloaded.
				for (var i = methodReference.Parameters.Count - 1; i >= 0; i--)
				{
					var tempVar = new VariableDefinition("p_" + ilCall.Offset + "_" + i, methodReference.Parameters[i].ParameterType);
					body.Variables.Add(tempVar);
					il.InsertBefore(ilCall, il.Create(OpCodes.Stloc, tempVar));
					if (!affectedIndexes.Remove(i))
					{
						argTempVars.Add(tempVar);
					}
				}

				foreach (var tempVar in argTempVars.AsEnumerable().Reverse())
				{
					il.InsertBefore(ilCall, il.Create(OpCodes.Ldloc, tempVar));
				}

				var resolved = method.Resolve();
				if (resolved == null)
				{
					throw new Exception(string.Format("Failed to resolve method after removing arguments. Original: {0}, Updated: {1}", 
						methodReference, method));
				}
				ilCall.Operand = method;
			});
		}
	}
}
