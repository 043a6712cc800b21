using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using AssemblyUpdater.Steps;
using Mono.Cecil;
using System;
using System.IO;
using System.Linq;

namespace AssemblyUpdater
{
	/// <summary>
	/// AssemblyUpdater [--verify] &lt;rules file&gt; &lt;assembly&gt; [&lt;reference folder&gt;...]: updates the
	/// assembly in place following the rules, or with --verify only tells whether it needs an update
	/// (exit status 1) or not (0). An error or a cancelled update exits with 2 and writes nothing.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var listener = new ConsoleListener();
			try
			{
				var verifyMode = args.FirstOrDefault() == "--verify";
				args = args.Skip(verifyMode ? 1 : 0).ToArray();
				if (args.Length < 2)
					throw new ArgumentException("usage: [--verify] <rules file> <assembly> [<reference folder>...]");
				var configuration = UpdateConfiguration.Read(args[0]);
				// References are looked up beside the assembly, then in the folders given.
				var resolver = new DefaultAssemblyResolver();
				foreach (var folder in args.Skip(2).Prepend(Path.GetDirectoryName(Path.GetFullPath(args[1]))))
					resolver.AddSearchDirectory(folder);
				var context = new UpdateContext
				{
					Assembly = AssemblyDefinition.ReadAssembly(args[1], new ReaderParameters { AssemblyResolver = resolver }),
					Configuration = configuration,
					Listener = listener,
					VerifyMode = verifyMode
				};

				var steps = configuration.MovesToNamespace.Select(m => (AssemblyUpdaterStepBase)new MoveToNamespace(m.Value, m.Key)).ToList();
				steps.AddRange(new AssemblyUpdaterStepBase[] { new MemberReferenceReplacer(), new MethodRetargeter(), new MethodSignatureChanger() });
				foreach (var step in steps)
				{
					step.Execute(context);
					var postProcessStep = step as IPostProcessAssemblyUpdaterStep;
					if (postProcessStep != null && !verifyMode)
						postProcessStep.PostProcess();
				}

				if (context.Cancel)
					return 2;
				if (verifyMode)
				{
					Console.WriteLine(context.RequireUpdate ? "update required" : "up to date");
					return context.RequireUpdate ? 1 : 0;
				}
				if (context.RequireUpdate)
					context.Assembly.Write(args[1]);
				return 0;
			}
			catch (Exception e)
			{
				listener.Log(Log.LogLevel.Error, "{0}", e.Message);
				return 2;
			}
		}
	}
}
