/*
 * Carries the state that the update steps share and the listener they report through.
 */
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using System;

namespace APIUpdater.Framework
{
	/// <summary>What the update steps share: the assembly, the rules, and what they found.</summary>
	public class UpdateContext
	{
		public AssemblyDefinition Assembly { get; set; }
		public UpdateConfiguration Configuration { get; set; }
		public IUpdateListener Listener { get; set; }
		public bool VerifyMode { get; set; }
		/// <summary>
		/// Set by a step that finds a change, in verify mode too. Program then exits with 1 in
		/// verify mode and otherwise writes the assembly.
		/// </summary>
		public bool RequireUpdate { get; set; }
		/// <summary>
		/// When this is set, Program exits with 2 and writes nothing.
		/// </summary>
		public bool Cancel { get; set; }
	}

	public class Log
	{
		public enum LogLevel
		{
			Warning,
			Error
		}
	}

	public interface IUpdateListener
	{
		void Log(Log.LogLevel level, string format, params object[] args);
	}

	public class ConsoleListener : IUpdateListener
	{
		public void Log(Log.LogLevel level, string format, params object[] args)
		{
			Console.Error.WriteLine(level + ": " + string.Format(format, args));
		}
	}
}
