/*
 * Walks an assembly depth first, from each module's top-level types through nested types, members
 * and method bodies down to instruction operands, and passes each type, method and field it meets
 * to a virtual Visit. Each step gets a Context whose Data is the module, type, method or
 * instruction in hand, and whose Parent leads outward, so an override can tell where a reference
 * sits. The base overloads only recurse; a subclass overrides one and calls the base to keep
 * walking.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
	public enum Role
	{
		None,
		/// <summary>
		/// Set only on the context of an instruction whose operand is a method reference.
		/// </summary>
		CallTarget
	}

	public class Context
	{
		public object Data { get; set; }
		public Context Parent { get; set; }
		public Role Role { get; set; }
	}

	/// <summary>
	/// Walks an assembly and hands each type definition, method and each type, method and field
	/// reference it meets to an overridable Visit.
	/// </summary>
	public class Visitor
	{
		public virtual void Visit(AssemblyDefinition assembly)
		{
			foreach (var module in assembly.Modules)
				foreach (var type in module.Types)
					Visit(type, new Context { Data = module });
		}

		protected virtual void Visit(TypeDefinition typeDefinition, Context context)
		{
			var typeContext = new Context { Data = typeDefinition, Parent = context };
			if (typeDefinition.BaseType != null)
				Visit(typeDefinition.BaseType, typeContext);
			foreach (var @interface in typeDefinition.Interfaces)
				Visit(@interface, typeContext);
			foreach (var nested in typeDefinition.NestedTypes)
				Visit(nested, typeContext);
			foreach (var field in typeDefinition.Fields)
				Visit(field.FieldType, typeContext);
			foreach (var property in typeDefinition.Properties)
				Visit(property.PropertyType, typeContext);
			foreach (var method in typeDefinition.Methods)
				Visit(method, typeContext);
		}

		protected virtual void Visit(MethodDefinition methodDefinition, Context context)
		{
			var methodContext = new Context { Data = methodDefinition, Parent = context };
			VisitSignature(methodDefinition, methodContext);
			if (!methodDefinition.HasBody)
				return;
			foreach (var variable in methodDefinition.Body.Variables)
				Visit(variable.VariableType, methodContext);
			foreach (var instruction in methodDefinition.Body.Instructions)
			{
				var operandContext = new Context { Data = instruction, Parent = methodContext };
				// A call to a method defined in this assembly is also a MethodDefinition, but the
				// cast sends it to the reference overload, not the definition overload.
				if (instruction.Operand is MethodReference)
				{
					operandContext.Role = Role.CallTarget;
					Visit((MethodReference)instruction.Operand, operandContext);
				}
				else if (instruction.Operand is FieldReference)
					Visit((FieldReference)instruction.Operand, operandContext);
				else if (instruction.Operand is TypeReference)
					Visit((TypeReference)instruction.Operand, operandContext);
			}
		}

		protected virtual void Visit(TypeReference typeReference, Context context)
		{
			var specification = typeReference as TypeSpecification;
			if (specification != null)
				Visit(specification.ElementType, context);
			var genericInstance = typeReference as GenericInstanceType;
			if (genericInstance != null)
				foreach (var argument in genericInstance.GenericArguments)
					Visit(argument, context);
		}

		protected virtual void Visit(MethodReference methodReference, Context context)
		{
			Visit(methodReference.DeclaringType, context);
			VisitSignature(methodReference, context);
		}

		protected virtual void Visit(FieldReference fieldReference, Context context)
		{
			Visit(fieldReference.DeclaringType, context);
			Visit(fieldReference.FieldType, context);
		}

		void VisitSignature(IMethodSignature method, Context context)
		{
			Visit(method.ReturnType, context);
			foreach (var parameter in method.Parameters)
				Visit(parameter.ParameterType, context);
		}
	}
}
