/*
 * Reads a rules file into four lists, one for each rule kind, for the update steps to use. Member
 * and retarget rules keep both sides as parsed specs. Signature changes keep the source spec and
 * the indexes to remove. Namespace moves keep both sides as plain text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace APIUpdater.Framework.Configuration
{
	public interface IUpdateWithTarget
	{
		MemberReferenceSpec Target { get; }
	}

	public class MemberReferenceReplacementConfig : IUpdateWithTarget
	{
		public MemberReferenceSpec Source { get; set; }
		public MemberReferenceSpec Target { get; set; }
	}

	public class MethodSignatureChangeConfig
	{
		public MemberReferenceSpec Source { get; set; }
		/// <summary>Indexes of the parameters to remove.</summary>
		public IEnumerable<int> Removals { get; set; }

		public bool Matches(MemberReferenceSpec spec)
		{
			return Source.Matches(spec);
		}
	}

	/// <summary>The rules of a rules file: one a line, "Kind source -> target"; blank lines and lines that begin with # are skipped.</summary>
	public class UpdateConfiguration
	{
		public IList<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; } = new List<MemberReferenceReplacementConfig>();
		public IList<MemberReferenceReplacementConfig> MethodRetargets { get; } = new List<MemberReferenceReplacementConfig>();
		public IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new List<MethodSignatureChangeConfig>();
		/// <summary>Source type to namespace, in the order of the rules.</summary>
		public IList<KeyValuePair<string, string>> MovesToNamespace { get; } = new List<KeyValuePair<string, string>>();

		public static UpdateConfiguration Read(string path)
		{
			var configuration = new UpdateConfiguration();
			foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
			{
				// The source is matched lazily, so it ends at the first ->. A line that doesn't
				// fit the pattern leaves every group empty, so its kind is empty, it falls to the
				// default case and throws.
				var rule = Regex.Match(line, @"^(\w+)\s+(.+?)\s*->\s*(.+)$");
				var source = rule.Groups[2].Value;
				var target = rule.Groups[3].Value;
				switch (rule.Groups[1].Value)
				{
					case "MemberReference":
						configuration.MemberReferencesToReplace.Add(Replacement(source, target));
						break;
					case "MethodRetarget":
						configuration.MethodRetargets.Add(Replacement(source, target));
						break;
					case "MethodSignatureChange":
						// Example: -> 0,2 gives removals 0 and 2. An entry that is not a whole
						// number makes int.Parse throw.
						configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = MemberReferenceParser.Parse(source), Removals = target.Split(',').Select(int.Parse).ToList() });
						break;
					case "MoveToNamespace":
						// The target here is a namespace alone, not a full type name.
						configuration.MovesToNamespace.Add(new KeyValuePair<string, string>(source, target));
						break;
					default:
						// Any other kind, such as Rename, stops the whole read, so no rule from
						// the file is returned.
						throw new FormatException("Can't read rule: " + line);
				}
			}
			return configuration;
		}

		static MemberReferenceReplacementConfig Replacement(string source, string target)
		{
			return new MemberReferenceReplacementConfig { Source = MemberReferenceParser.Parse(source), Target = MemberReferenceParser.Parse(target) };
		}
	}
}
