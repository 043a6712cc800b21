/*
 * Rewrites IL operands that refer to configured methods, property accessors or fields so they
 * point at replacement members. Field references and plain method renames are patched during the
 * visit itself; every other method replacement is resolved against a target type and queued as a
 * post-processor that edits the calling method's body when PostProcess runs. A queued edit may
 * spill arguments into new locals, drop the receiver, switch callvirt to call, pop an unused
 * return value and insert numeric conversions. Failing to resolve a target type logs a warning and
 * sets Cancel on the update context.
 */
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	/// <summary>
	/// Subclasses can swap the configuration list through ConfiguredUpdates and the IL rewrite
	/// through ApplyReplacement, keeping the matching and resolution logic.
	/// </summary>
	public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
	{
		/// <summary>
		/// Every lookup over this list uses SingleOrDefault, so two entries matching the same
		/// member throw instead of one being picked.
		/// </summary>
		protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
		{
			get { return updateContext.Configuration.MemberReferencesToReplace; }
		}


		protected override void Visit(MethodReference methodReference, Context context)
		{
			var inst = context.Data as Instruction;
			// References whose context data isn't an Instruction are left alone, since there is no
			// operand to rewrite.
			if (inst == null)
				return;

			var replacement = MemberReferenceReplacementFor(methodReference);
			if (replacement == null)
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var fixedMethodName = methodReference.FixMethodName(replacement.Target.MemberName);
				// A simple rename only swaps the operand for a renamed clone, and only when the
				// return type name equals the target's element type name or the target gives none;
				// otherwise it falls through to full resolution.
				if (replacement.IsSimpleNameReplacement())
				{
					if (methodReference.ReturnType.Name == replacement.Target.ElementType.TypeName || string.IsNullOrWhiteSpace(replacement.Target.ElementType.TypeName))
					{
						inst.Operand = methodReference.CloneWithName(fixedMethodName);
						return;
					}
				}

				// When the target type can't be resolved, ResolvedTargetType returns null and has
				// already cancelled the update, so ResolveReplacement returns null and only a
				// warning is added here.
				var resolvedReplacement = ResolveReplacement(replacement, ResolvedTargetType(replacement, methodReference), methodReference);
				if (resolvedReplacement == null)
				{
					updateContext.Listener.Log(Log.LogLevel.Warning, "Failed to resolve replacement method: {0}", replacement.Target);
					return;
				}
				ApplyReplacement(methodReference, replacement, context, resolvedReplacement, inst);
			});
		}


		protected override void Visit(FieldReference fieldReference, Context context)
		{
			var inst = context.Data as Instruction;
			if (inst == null)
				return;

			var other = fieldReference.DeclaringType.AsReferenceSpec();
			// Matches on the declaring type spec plus the exact field name; only Target.MemberName
			// is used from the target, and its type is not consulted.
			var replacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.DeclaringType.Matches(other) && c.Source.MemberName == fieldReference.Name);
			if (replacement == null)
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				inst.Operand = fieldReference.CloneWithName(replacement.Target.MemberName);
			});
		}

		/// <summary>
		/// Strips a get_ or set_ that directly follows "::" and any parenthesised argument list,
		/// e.g. "System.Int32 Foo::get_Bar()" becomes "System.Int32 Foo::Bar", so an accessor can
		/// be matched like a property.
		/// </summary>
		private static readonly Regex extraPropertyInfoRegex = new Regex(
			@"(?:(?<=::)(?<prop_method>get_|set_))|(?<args>\(.*\))",
			RegexOptions.Compiled);

		MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
		{
			// Any method whose name starts with get_ or set_ is treated as an accessor and matched
			// only against non-method entries; all other methods are matched only against method
			// entries via FullMethodName.
			if (methodReference.Name.StartsWith("get_") || methodReference.Name.StartsWith("set_"))
			{
				// Hack to match C#-like syntax when property accessor gets converted
				// from MethodReference to InstanceMethod and loses its syntax info.
				var prop = extraPropertyInfoRegex.Replace(methodReference.FullName, m => 
					m.Groups["prop_method"].Success || m.Groups["args"].Success ? "" : m.Value
				).Parse();
				return ConfiguredUpdates
					.Where(c => !c.Source.IsMethod)
					.SingleOrDefault(c => c.Source.Matches(prop));
			}
			else
			{
				var method = methodReference.FullMethodName().Parse();
				return ConfiguredUpdates
					.Where(c =>  c.Source.IsMethod)
					.SingleOrDefault(c => c.Source.Matches(method));
			}
		}


		/// <summary>
		/// Validation runs immediately, so an unsupported instance target throws during the visit,
		/// while the IL edit itself waits for post-processing.
		/// </summary>
		protected virtual void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig replacement, Context context, MethodDefinition resolvedReplacement, Instruction inst)
		{
			ValidateReplacement(replacement, resolvedReplacement);
			PostProcessors.Add(() =>
			{
				var body = MethodBodyFrom(context);
				var il = body.GetILProcessor();

				// Going from an instance call to a plain static helper leaves the receiver on the
				// stack beneath the arguments, so the arguments are stored in locals, a pop discards
				// the receiver and the arguments are reloaded. An ldftn has no arguments on the stack.
				if (methodReference.HasThis && resolvedReplacement.IsStatic && !resolvedReplacement.IsExtensionMethod())
				{
					// Example: for an instance call with two arguments the stack holds receiver,
					// a0, a1; a1 then a0 are stored into locals (list [v1, v0]), the pop removes
					// the receiver, and the reversed list reloads v0 then v1.
					var argumentVars = inst.OpCode == OpCodes.Ldftn ? new List<VariableDefinition>() : PopArgumentsFromStack(methodReference, inst, il);
					il.InsertBefore(inst, Instruction.Create(OpCodes.Pop));
					foreach (var argumentVar in argumentVars.AsEnumerable().Reverse())
						il.InsertBefore(inst, il.Create(OpCodes.Ldloc, argumentVar));
					// The returned instruction is the new call when the original was replaced, so
					// the pop and conversions inserted afterwards are placed relative to the
					// instruction that is actually in the body.
					inst = ReplaceInstanceMemberWithStatic(inst, il, resolvedReplacement);
				}
				else
				{
					// A static (extension) target can't be reached by the callvirt that called an instance method.
					if (resolvedReplacement.IsStatic && inst.OpCode == OpCodes.Callvirt)
						inst.OpCode = OpCodes.Call;
					// The replacement is imported into the main module so the operand is valid in
					// the assembly being rewritten.
					inst.Operand = updateContext.Assembly.MainModule.Import(resolvedReplacement);
				}
				RebalanceStackIfNeeded(methodReference, resolvedReplacement, il, inst);
				InjectNumericConversions(methodReference, replacement, body, inst);
			});
		}

		void RebalanceStackIfNeeded(MethodReference methodReference, MethodDefinition resolvedReplacement, ILProcessor il, Instruction insertPoint)
		{
			var voidType = updateContext.Assembly.MainModule.TypeSystem.Void;
			// If the old call returned void but the replacement returns a value, that value is
			// popped right after the call so the stack matches what the following code expects;
			// the opposite mismatch is not handled.
			if (methodReference.ReturnType.FullName == voidType.FullName && resolvedReplacement.ReturnType.FullName != voidType.FullName)
			{
				il.InsertAfter(insertPoint, Instruction.Create(OpCodes.Pop));
			}
		}

		Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor, MethodDefinition resolvedTarget)
		{
			// An ldftn is kept and only retargeted; its receiver was popped, so ldnull supplies
			// the null target object a delegate over a static method needs. Any other opcode is
			// replaced by a fresh call.
			if (inst.OpCode == OpCodes.Ldftn)
			{
				ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
				inst.Operand = updateContext.Assembly.MainModule.Import(resolvedTarget);
			}
			else
			{
				var newInstruction = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.Import(resolvedTarget));
				ilProcessor.Replace(inst, newInstruction);
				inst = newInstruction;
			}
			return inst;
		}

		protected void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
		{
			// A wildcard element type skips conversions; otherwise
			// ImplicitNumericConversionUpdater decides using the target's fully qualified element
			// type name.
			if (replacement.Target.ElementType.IsWildcard())
				return;
			ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, caller, replacement, inst, methodReference, replacement.Target.ElementType.FullyQualifiedName);
		}

		protected static MethodBody MethodBodyFrom(Context context)
		{
			// Assumes the context's parent carries the MethodDefinition owning the instruction;
			// the cast throws if it holds anything else.
			return ((MethodDefinition)context.Parent.Data).Body;
		}


		void ValidateReplacement(MemberReferenceReplacementConfig replacement, MethodDefinition resolved)
		{
			// Throws only when the resolved member is an instance member, sits on a type other
			// than the source's declaring type, and the config names a target type; instance
			// replacements on the same type, or with no target type given, pass.
			if(!resolved.IsStatic && resolved.DeclaringType.FullName != replacement.Source.DeclaringType.FullyQualifiedName
				&& !string.IsNullOrWhiteSpace(replacement.Target.TypeName))
			{
				throw new Exception($"Non static member replacement ('{replacement.Target}') is not supported in current version.");
			}
		}

		TypeDefinition ResolvedTargetType(MemberReferenceReplacementConfig replacement, MethodReference originalMethod)
		{
			string @namespace = replacement.Target.ResolveNamespace(originalMethod.DeclaringType.Namespace);
			var resolvingScope = ResolveResolvingScope(replacement.Target, originalMethod.DeclaringType.Scope);
			// The type name falls back to the source's when the target names none, so a
			// rename-only entry is resolved on the source type.
			var simpleTypeName = !string.IsNullOrWhiteSpace(replacement.Target.TypeName) ? replacement.Target.TypeName : replacement.Source.TypeName;
			return ResolveTypeDefinition(@namespace, simpleTypeName, originalMethod.Module, resolvingScope);
		}

		TypeDefinition ResolveTypeDefinition(string @namespace, string simpleTypeName, ModuleDefinition module, IMetadataScope resolvingScope)
		{
			// The reference is built in the given scope and resolved; on failure a warning is
			// logged, Cancel is set and null is returned for callers to pass on.
			var targetDeclType = new TypeReference(@namespace, simpleTypeName, module, resolvingScope);
			var resolved = targetDeclType.Resolve();
			if (resolved != null)
				return resolved;
			updateContext.Listener.Log(Log.LogLevel.Warning, "Failed to resolve type '{0}'", targetDeclType.FullName);
			updateContext.Cancel = true;
			return null;
		}

		MethodDefinition ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType, MethodReference originalMethod)
		{
			if (resolvedTargetType == null)
				return null;

			// A matching property on the target type wins over any method: an original returning
			// void picks its setter, anything else its getter.
			var replacementProperty = resolvedTargetType.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
			if(replacementProperty != null)
			{
				return originalMethod.ReturnType == TypeSystem.Void ? replacementProperty.SetMethod : replacementProperty.GetMethod;
			}
			
			var methodName = replacement.Target.MemberName;
			var returnElementType = replacement.Target.ElementType;
			// Otherwise a method reference is built with the target name, taking the original
			// return type when the target's element type is a wildcard; importing and resolving it
			// yields the definition or null.
			var reference = new MethodReference(methodName, returnElementType.IsWildcard() ? originalMethod.ReturnType : TypeReferenceFor(returnElementType, resolvedTargetType), resolvedTargetType);
			AddParametersToReference(reference, originalMethod, replacement, resolvedTargetType);
			return updateContext.Assembly.MainModule.Import(reference).Resolve();
		}

		void AddParametersToReference(IMethodSignature reference, MethodReference originalMethod, IUpdateWithTarget replacement, TypeDefinition resolvedTargetType)
		{
			// The target's parameter type list drives the loop; each slot takes the original
			// parameter at the next position unless it is the extension receiver, which doesn't
			// advance the enumerator. Example: original Foo.Bar(int) with target types [Foo's full
			// name, wildcard] gives slot 0 the Foo type and slot 1 int.
			var paramTypes = replacement.Target.ParameterTypes.ToArray();
			var ie = originalMethod.Parameters.GetEnumerator();
			for(var i = 0; i < paramTypes.Length; i++)
			{
				TypeReference paramType;
				if (IsExtensionMethodTarget(originalMethod, i, paramTypes))
				{
					paramType = originalMethod.DeclaringType;
				}
				else
				{
					ie.MoveNext();
					paramType = ie.Current.ParameterType;
				}
				reference.Parameters.Add(ParameterDefinitionFor(paramTypes[i], resolvedTargetType, paramType));
			}
		}

		private static bool IsExtensionMethodTarget(MethodReference originalMethod, int paramIndex, string[] paramTypes)
		{
			// An extension receiver is recognised only at index 0, when the target lists exactly
			// one more type than the original has parameters and that first type equals the
			// original declaring type's full name.
			return paramIndex == 0 && paramTypes.Length == originalMethod.Parameters.Count + 1
				&& paramTypes[paramIndex] == originalMethod.DeclaringType.FullName;
		}

		ParameterDefinition ParameterDefinitionFor(string typeName, TypeDefinition resolutionScope, TypeReference originalParamType)
		{
			var typeSpec = MemberReferenceParser.ParseType(typeName);
			// A wildcard type spec reuses the original parameter's type; anything else is resolved
			// by name.
			var paramType = typeSpec.IsWildcard() ? originalParamType : TypeReferenceFor(typeSpec, resolutionScope);
			return new ParameterDefinition(paramType);
		}

		TypeReference TypeReferenceFor(MemberReferenceSpec typeSpec, TypeDefinition resolutionScope)
		{
			// A named defining assembly is looked up by name among the resolution type's module's
			// assembly references; otherwise that type's own scope is used. Array specs resolve
			// the element type and wrap it in an array type.
			var resolvingScope = !string.IsNullOrWhiteSpace(typeSpec.DefiningAssembly) ? resolutionScope.Module.AssemblyReferences.FirstOrDefault(ar => ar.Name == typeSpec.DefiningAssembly) : resolutionScope.Scope;
			var targetElementType = ResolveTypeDefinition(typeSpec.Namespace, typeSpec.TypeName, updateContext.Assembly.MainModule, resolvingScope);
			return typeSpec.IsArray ? targetElementType.MakeArrayType() : targetElementType;
		}

		protected static List<VariableDefinition> PopArgumentsFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
		{
			var tempVars = new List<VariableDefinition>();
			// Parameters are walked last to first because the last argument is on top of the
			// stack, so the returned list is in reverse parameter order and callers reverse it
			// when reloading.
			foreach (var p in methodReference.Parameters.Reverse())
			{
				tempVars.Add(PopFromStackStoringInLocalVar(p.ParameterType, inst, il));
			}
			return tempVars;
		}

		protected static VariableDefinition PopFromStackStoringInLocalVar(TypeReference variableType, Instruction insertionPoint, ILProcessor il, string varName = null)
		{
			// Each call adds a new local to the body and inserts its stloc just before the
			// insertion point, so successive calls leave their stores in call order ahead of it.
			var variable = new VariableDefinition(varName ?? string.Empty, variableType);
			il.Body.Variables.Add(variable);
			il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, variable));
			return variable;
		}
	}
}
