/*
 * Tests the updater end to end. Update copies the built Api.dll and Client.dll into a fresh
 * temporary folder, writes the rules there and runs Program.Main on them. Call then loads the
 * updated client in a collectible load context that resolves assemblies from that folder, runs one
 * static method of Client.Calls and returns its string. Cases that must not change the client
 * compare its bytes with the built one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace AssemblyUpdater.Tests
{
	/// <summary>Runs the program on a copy of the fixture client, then calls the updated client against the fixture API.</summary>
	public class UpdaterTests
	{
		// Cecil can't read the runtime's own core library, so the framework's reference assemblies are passed.
		static readonly string referenceFolder = Path.Combine(Directory.GetDirectories(Path.Combine(
			Path.GetDirectoryName(typeof(object).Assembly.Location), "../../../packs/Microsoft.NETCore.App.Ref")).Max(), "ref/net10.0");
		/// <summary>
		/// The untouched build output, compared byte for byte to show that nothing was written.
		/// </summary>
		static readonly string builtClient = Path.Combine(AppContext.BaseDirectory, "Client.dll");
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder.
		/// </summary>
		readonly string folder = Directory.CreateTempSubdirectory().FullName;

		string Client
		{
			get { return Path.Combine(folder, "Client.dll"); }
		}

		int Update(string rules, params string[] options)
		{
			// The copies overwrite, so each update starts from the original build.
			foreach (var name in new[] { "Api.dll", "Client.dll" })
				File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name), true);
			File.WriteAllText(Path.Combine(folder, "rules"), rules);
			// Options come first, because Program looks for --verify only in the first argument.
			return Program.Main(options.Concat(new[] { Path.Combine(folder, "rules"), Client, referenceFolder }).ToArray());
		}

		string Call(string method)
		{
			// A fresh context on each call loads the file as it now is. Unloading it in finally
			// releases the context even when the invoked method throws.
			var context = new FolderLoadContext(folder);
			try
			{
				return (string)context.LoadFromAssemblyPath(Client).GetType("Client.Calls").GetMethod(method).Invoke(null, null);
			}
			finally
			{
				context.Unload();
			}
		}

		[Fact]
		public void RenamesMethodPropertyAndFieldOfOneType()
		{
			// The reader skips the comment line and the blank line. Expected: New(1) gives new1,
			// NewName's setter stores a! and its getter adds new:, and newCount is 2.
			Assert.Equal(0, Update("# renames\nMemberReference Ns.Api::Old(System.Int32) -> New\n\nMemberReference Ns.Api::OldName -> NewName\nMemberReference Ns.Api::oldCount -> newCount"));
			Assert.Equal("new1 new:a! 2", Call("Rename"));
		}

		[Fact]
		public void ReplacesMembersByMembersOfOtherTypesAndKinds()
		{
			Assert.Equal(0, Update(string.Join("\n",
				"MemberReference Ns.Api::Old(System.Int32) -> Ns.Helpers::New(*)",
				"MemberReference Ns.Api::Label -> Ns.Helpers::Label",
				"MemberReference Ns.Api::OldName -> Ns.Helpers::Note",
				"MemberReference Ns.Api::Twice(System.Int32) -> Ns.ApiExtensions::Twice(Ns.Api,*)",
				"MemberReference Ns.Api::Reset() -> [System.Runtime]System.Int32 Ns.Api::Clear()",
				"MemberReference Ns.Api::Count() -> [System.Runtime]System.Single Ns.Api::Measure()")));
			// Traced: Helpers.New(2) gives helper2, then Helpers.Label. ApiExtensions.Twice(3)
			// gives 6, and Measure's 2.5 is converted to 2. Clear sets Log to clear, and OldName's
			// set and get both reach Helpers.Note, giving note.
			Assert.Equal("helper2 static label 6 2 clear note", Call("Replace"));
		}

		[Fact]
		public void RetargetsInstanceCallToTheArgument()
		{
			Assert.Equal(0, Update("MethodRetarget Ns.Shape::MoveTo(Ns.Board,System.Int32) -> Ns.Board::Place(Ns.Shape,*)"));
			Assert.Equal("board places shape at 3", Call("Retarget"));
		}

		[Fact]
		public void DropsCallArguments()
		{
			Assert.Equal(0, Update("MethodSignatureChange Ns.Api::Join(System.String,System.Int32,System.String) -> 1\n"
				+ "MethodSignatureChange Ns.Api::Pick(System.Int32,System.Int32,System.Int32) -> 0,2"));
			Assert.Equal("ab2", Call("DropArguments"));
		}

		[Fact]
		public void MovesTypeToAnotherNamespace()
		{
			Assert.Equal(0, Update("MoveToNamespace Old.Place.Widget -> New.Place"));
			Assert.Equal("new", Call("Move"));
		}

		/// <summary>
		/// Ns.Unused matches nothing the client uses, so nothing is required and the exit is 0. The
		/// other cases expect 2: Ns.Missing is not in the API, Label is replaced by a member of
		/// another type, no Join takes (Int32, String) once index 0 is gone, and Rename is not a
		/// kind that Read knows.
		/// </summary>
		[Theory]
		[InlineData("MemberReference Ns.Unused::Old() -> New", 0)]
		[InlineData("MemberReference Ns.Api::Count() -> Ns.Missing::Count()", 2)]
		[InlineData("MemberReference Ns.Api::Label -> Ns.Shape::Name", 2)]
		[InlineData("MethodSignatureChange Ns.Api::Join(System.String,System.Int32,System.String) -> 0", 2)]
		[InlineData("Rename Ns.Api::Old -> New", 2)]
		public void LeavesTheAssemblyAsItWasWhenNothingOrNotAllCanBeUpdated(string rules, int exitCode)
		{
			Assert.Equal(exitCode, Update(rules));
			Assert.Equal(File.ReadAllBytes(builtClient), File.ReadAllBytes(Client));
		}

		[Theory]
		[InlineData("MemberReference Ns.Api::Old(System.Int32) -> New", 1)]
		[InlineData("MethodRetarget Ns.Shape::MoveTo(Ns.Board,System.Int32) -> Ns.Board::Place(Ns.Shape,*)", 1)]
		[InlineData("MethodSignatureChange Ns.Api::Join(System.String,System.Int32,System.String) -> 1", 1)]
		[InlineData("MoveToNamespace Old.Place.Widget -> New.Place", 1)]
		[InlineData("MemberReference Ns.Unused::Old() -> New", 0)]
		public void VerifyTellsWhetherAnUpdateIsNeededAndWritesNothing(string rules, int exitCode)
		{
			Assert.Equal(exitCode, Update(rules, "--verify"));
			Assert.Equal(File.ReadAllBytes(builtClient), File.ReadAllBytes(Client));
		}

		class FolderLoadContext : AssemblyLoadContext
		{
			readonly string folder;

			public FolderLoadContext(string folder) : base(true)
			{
				this.folder = folder;
			}

			protected override Assembly Load(AssemblyName name)
			{
				var path = Path.Combine(folder, name.Name + ".dll");
				// Returning null lets the default context load every other assembly, such as the
				// core library.
				return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
			}
		}
	}
}
