using Mono.Cecil;
using System;
using System.Collections.Generic;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
	{
		IList<Action> postProcessors = new List<Action>();

		/// <summary>List of callbacks to execute at the end of processing the assembly</summary>
		protected IList<Action> PostProcessors
		{
			get { return postProcessors; }
		}

		/// <summary>
		/// Runs the queued actions in the order they were added; each action assumes the edits
		/// queued before it have already been applied.
		/// </summary>
		public void PostProcess()
		{
			foreach (var pp in PostProcessors)
				pp.Invoke();
		}
	}
}
