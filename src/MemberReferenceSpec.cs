/*
 * Turns rule texts and Cecil full names into specs and compares them. Parse splits a member text
 * into declaring type, member name, element type and parameter list. ParseType splits a type text
 * into assembly, namespace, name and array mark. Matches lets every empty part of the rule's spec
 * match anything.
 */
using APIUpdater.Framework.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
	/// <summary>
	/// A type ([Assembly]Namespace.Name, [] for an array, * for any type) or a member
	/// ([ElementType ]Type::Name, with (Type,...) for a method), as the rules and Cecil's full names write it.
	/// </summary>
	public class MemberReferenceSpec
	{
		public string DefiningAssembly { get; set; }
		public string Namespace { get; set; }
		public string TypeName { get; set; }
		public bool IsArray { get; set; }
		public string MemberName { get; set; }
		public bool IsMethod { get; set; }
		public MemberReferenceSpec ElementType { get; set; }
		public IList<string> ParameterTypes { get; set; } = new List<string>();
		/// <summary>
		/// The trimmed text the spec was parsed from; ToString returns it.
		/// </summary>
		internal string Text { get; set; }

		public string FullyQualifiedName
		{
			get { return string.IsNullOrEmpty(Namespace) ? TypeName : Namespace + "." + TypeName; }
		}

		public MemberReferenceSpec DeclaringType
		{
			// A new spec for the type part alone, without member, element type or parameters; its
			// Text drops the assembly.
			get { return new MemberReferenceSpec { DefiningAssembly = DefiningAssembly, Namespace = Namespace, TypeName = TypeName, Text = FullyQualifiedName }; }
		}

		/// <summary>Whether each part that this spec names equals the other's.</summary>
		public bool Matches(MemberReferenceSpec other)
		{
			// Example: the rule Ns.Helpers::New(*) names no element type, so it matches
			// System.String Ns.Helpers::New(System.Int32). A * parameter accepts any type, but the
			// parameter counts must be equal.
			return Names(Namespace, other.Namespace) && Names(TypeName, other.TypeName) && Names(MemberName, other.MemberName)
				&& IsArray == other.IsArray
				&& (ElementType.IsWildcard() || ElementType.Matches(other.ElementType))
				&& (!IsMethod || other.IsMethod && ParameterTypes.Count == other.ParameterTypes.Count
					&& ParameterTypes.Zip(other.ParameterTypes, (mine, theirs) => mine == "*" || mine == theirs).All(same => same));
		}

		static bool Names(string part, string other)
		{
			return string.IsNullOrEmpty(part) || part == other;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	public static class MemberReferenceParser
	{
		public static MemberReferenceSpec Parse(string text)
		{
			text = text.Trim();
			var separator = text.IndexOf("::", StringComparison.Ordinal);
			// The parenthesis is looked for only from the :: onward.
			var open = text.IndexOf('(', Math.Max(separator, 0));
			// A dotted name alone is a type; a bare name is a member of the source's type.
			if (separator < 0 && open < 0 && text.Contains(".") && !text.Contains(" "))
				return ParseType(text);

			// Example: System.String Ns.Helpers::New(System.Int32) gives head System.String
			// Ns.Helpers, name Ns.Helpers::New, declaring type Ns.Helpers, element type
			// System.String and one parameter. New alone leaves both the type and the element type
			// empty.
			var signature = open < 0 ? text : text.Substring(0, open);
			var head = separator < 0 ? signature : signature.Substring(0, separator);
			var space = head.LastIndexOf(' ');
			var name = signature.Substring(space + 1);
			var nameSeparator = name.IndexOf("::", StringComparison.Ordinal);
			var spec = ParseType(nameSeparator < 0 ? "" : name.Substring(0, nameSeparator));
			spec.MemberName = nameSeparator < 0 ? name : name.Substring(nameSeparator + 2);
			spec.ElementType = ParseType(space < 0 ? "" : head.Substring(0, space));
			spec.IsMethod = open >= 0;
			// () yields an empty list, because the one empty entry is dropped.
			if (spec.IsMethod)
				spec.ParameterTypes = text.Substring(open + 1).TrimEnd(')').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
			spec.Text = text;
			return spec;
		}

		public static MemberReferenceSpec ParseType(string text)
		{
			var spec = new MemberReferenceSpec { Text = text = text.Trim() };
			// Example: [System.Runtime]System.Int32 gives assembly System.Runtime, namespace
			// System and name Int32. Ns.Api[] gives an array of Api. A name without a dot gets an
			// empty namespace.
			if (text.StartsWith("["))
			{
				var close = text.IndexOf(']');
				spec.DefiningAssembly = text.Substring(1, close - 1);
				text = text.Substring(close + 1);
			}
			spec.IsArray = text.EndsWith("[]");
			if (spec.IsArray)
				text = text.Substring(0, text.Length - 2);
			var dot = text.LastIndexOf('.');
			spec.Namespace = dot < 0 ? "" : text.Substring(0, dot);
			spec.TypeName = text.Substring(dot + 1);
			return spec;
		}
	}
}
