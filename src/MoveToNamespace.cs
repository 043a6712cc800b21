/*
 * Moves one configured type into a new namespace by rewriting Namespace both on its definition and
 * on references to it, and sets RequireUpdate whenever it changes one.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class MoveToNamespace : AssemblyUpdaterStepBase
	{
		public MoveToNamespace(string @namespace, string source)
		{
			this.@namespace = @namespace;
			this.source = MemberReferenceParser.Parse(source);
		}

		private readonly string @namespace;
		private readonly MemberReferenceSpec source;

		protected override void Visit(TypeDefinition typeDefinition, Context context)
		{
			base.Visit(typeDefinition, context);
			var declaring = typeDefinition.FullName.ParseType();
			if(source.Matches(declaring))
			{
				updateContext.RequireUpdate = true;
				typeDefinition.Namespace = @namespace;
			}
		}

		protected override void Visit(TypeReference typeReference, Context context)
		{
			base.Visit(typeReference, context);
			// Type definitions also report IsDefinition, so they are left to the definition visit
			// above and only genuine references are renamed here.
			if (!typeReference.IsDefinition && source.Matches(typeReference.FullName.ParseType()))
			{
				updateContext.RequireUpdate = true;
				typeReference.Namespace = @namespace;
			}
		}
	}
}
