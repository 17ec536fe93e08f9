using Xunit;

namespace WebDedip.Tests
{
	/// <summary>Building and running applications on the real agent (issues 6 and 7).</summary>
	public class BuildRunTests
	{
		const string Build = "echo compiling; printf 'int main;' > ../CompiledSourceCode/main.o";

		[Fact]
		public void NormalBuildThenRunThroughADependency()
		{
			using var b = Browser.LogIn("alice", "alice1");
			using var s = new Scenario(b);
			var p1 = s.AddProc("P1", 0, Build, "head -1 ../../../Input/in.txt > ../Output/out.txt");
			var p2 = s.AddProc("P2", 2, null, "cat out.txt > ../Output/result.txt; echo done");
			s.AddInputFile(p1, "P1", 0, "in.txt", "first line\nsecond\n");
			s.AddDependency("P1", "P2", "out.txt");

			s.Click("Build App");
			s.WaitForStatus("Normal Build", 15);
			Assert.Equal("int main;", s.Download(p1, "P1", "compiled", "main.o"));

			s.Click("Run App");
			s.WaitForStatus("Normal Completion");
			Assert.Equal("first line\n", s.Download(p1, "P1", "output", "out.txt"));
			Assert.Equal("first line\n", s.Download(p2, "P2", "output", "result.txt"));
		}
	}
}
