using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using System.Linq;

namespace APIUpdater.Framework.Util
{
	public static class Extensions
	{
		public static MemberReferenceSpec Parse(this string text)
		{
			return MemberReferenceParser.Parse(text);
		}

		public static MemberReferenceSpec ParseType(this string text)
		{
			return MemberReferenceParser.ParseType(text);
		}

		public static MemberReferenceSpec AsReferenceSpec(this MethodReference method)
		{
			return method.FullMethodName().Parse();
		}

		public static MemberReferenceSpec AsReferenceSpec(this TypeReference type)
		{
			return type.FullName.ParseType();
		}

		public static MemberReferenceSpec AsReferenceSpec(this PropertyDefinition property)
		{
			return (property.PropertyType.FullName + " " + property.DeclaringType.FullName + "::" + property.Name).Parse();
		}

		/// <summary>The full name of the method itself, without a generic instance's arguments.</summary>
		public static string FullMethodName(this MethodReference method)
		{
			return method.GetElementMethod().FullName;
		}

		/// <summary>The name given, with the get_ or set_ of a property accessor kept.</summary>
		public static string FixMethodName(this MethodReference method, string name)
		{
			return method.Name.StartsWith("get_") || method.Name.StartsWith("set_") ? method.Name.Substring(0, 4) + name : name;
		}

		public static MethodReference CloneWithName(this MethodReference method, string name)
		{
			var clone = new MethodReference(name, method.ReturnType, method.DeclaringType)
			{
				HasThis = method.HasThis,
				ExplicitThis = method.ExplicitThis,
				CallingConvention = method.CallingConvention
			};
			foreach (var parameter in method.Parameters)
				clone.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
			return clone;
		}

		public static MethodReference Clone(this MethodReference method)
		{
			return method.CloneWithName(method.Name);
		}

		public static FieldReference CloneWithName(this FieldReference field, string name)
		{
			return new FieldReference(name, field.FieldType, field.DeclaringType);
		}

		public static bool IsExtensionMethod(this MethodDefinition method)
		{
			return method.IsStatic && method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
		}

		/// <summary>Whether the target names only a member, neither its type nor its parameters.</summary>
		public static bool IsSimpleNameReplacement(this IUpdateWithTarget update)
		{
			return string.IsNullOrEmpty(update.Target.TypeName) && !update.Target.IsMethod;
		}

		/// <summary>Whether the type is left open: not given, or *.</summary>
		public static bool IsWildcard(this MemberReferenceSpec type)
		{
			return type == null || string.IsNullOrEmpty(type.TypeName) || type.TypeName == "*";
		}

		/// <summary>The spec's namespace, or the one given where the spec names no type.</summary>
		public static string ResolveNamespace(this MemberReferenceSpec spec, string @default)
		{
			return string.IsNullOrEmpty(spec.TypeName) ? @default : spec.Namespace;
		}
	}
}
