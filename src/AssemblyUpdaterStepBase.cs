using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using System;
using System.Linq;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	/// <summary>An update step: a visitor run over the update context's assembly.</summary>
	public class AssemblyUpdaterStepBase : Visitor
	{
		protected UpdateContext updateContext;

		public void Execute(UpdateContext context)
		{
			updateContext = context;
			Visit(context.Assembly);
		}

		protected TypeSystem TypeSystem
		{
			get { return updateContext.Assembly.MainModule.TypeSystem; }
		}

		/// <summary>Marks the assembly as needing an update and, unless only verifying, runs the update.</summary>
		protected void ApplyUpdateIfNotInVerifyMode(Action update)
		{
			updateContext.RequireUpdate = true;
			if (!updateContext.VerifyMode)
				update();
		}

		/// <summary>The main module's reference to the assembly that the spec names, else the scope given.</summary>
		protected IMetadataScope ResolveResolvingScope(MemberReferenceSpec spec, IMetadataScope scope)
		{
			return updateContext.Assembly.MainModule.AssemblyReferences.FirstOrDefault(r => r.Name == spec.DefiningAssembly) ?? scope;
		}
	}

	public interface IPostProcessAssemblyUpdaterStep
	{
		void PostProcess();
	}
}
