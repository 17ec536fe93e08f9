/*
 * Builds and runs small applications end to end through Scenario, whose processes run shell
 * commands on Agent1, and checks the statuses, errors and files the server reports. Each test
 * creates its app through Scenario, clicks Build App and waits for the build status before
 * clicking Run App. Disposing the scenario and the browser deletes the app and logs the user out.
 */
using Xunit;

namespace WebDedip.Tests
{
	/// <summary>Building and running applications on the real agent (issues 6 and 7).</summary>
	public class BuildRunTests
	{
		/// <summary>
		/// printf writes the nine characters of int main; with no newline, so the downloaded main.o
		/// must equal that string exactly.
		/// </summary>
		const string Build = "echo compiling; printf 'int main;' > ../CompiledSourceCode/main.o";

		[Fact]
		public void NormalBuildThenRunThroughADependency()
		{
			using var b = Browser.LogIn("alice", "alice1");
			using var s = new Scenario(b);
			var p1 = s.AddProc("P1", 0, Build, "head -1 ../../../Input/in.txt > ../Output/out.txt");
			// P2 has no build.bat and reads out.txt from its own working directory, so the
			// dependency below must deliver P1's out.txt there for result.txt to match.
			var p2 = s.AddProc("P2", 2, null, "cat out.txt > ../Output/result.txt; echo done");
			s.AddInputFile(p1, "P1", 0, "in.txt", "first line\nsecond\n");
			s.AddDependency("P1", "P2", "out.txt");

			s.Click("Build App");
			s.WaitForStatus("Normal Build", 15);
			Assert.Equal("int main;", s.Download(p1, "P1", "compiled", "main.o"));

			s.Click("Run App");
			s.WaitForStatus("Normal Completion");
			// head -1 keeps the newline of the first input line, so out.txt holds first line
			// followed by a newline.
			Assert.Equal("first line\n", s.Download(p1, "P1", "output", "out.txt"));
			Assert.Equal("first line\n", s.Download(p2, "P2", "output", "result.txt"));
		}

		[Fact]
		public void FailingBuildEndsAbnormalWithTheExitCodeInTheErrors()
		{
			using var b = Browser.LogIn("alice", "alice1");
			using var s = new Scenario(b);
			s.AddProc("P1", 0, "echo failing; exit 3", "echo run");

			s.Click("Build App");
			s.WaitForStatus("Abnormal Build");
			var console = s.ConsoleProcs();
			Assert.Matches(">P1</td><td>Abnormal Build</td>", console);
			Assert.Contains("Source code compilation process on Agent ended with an exitcode of 3", console);
		}

		[Fact]
		public void FailingRunEndsAbnormalAndItsChildNeverRuns()
		{
			using var b = Browser.LogIn("alice", "alice1");
			using var s = new Scenario(b);
			s.AddProc("P1", 0, null, "echo out > ../Output/out.txt; exit 2");
			s.AddProc("P2", 2, null, "echo never");
			s.AddDependency("P1", "P2", "out.txt");
			s.Click("Build App");
			s.WaitForStatus("Normal Build");

			s.Click("Run App");
			s.WaitForStatus("Abnormal Completion");
			var console = s.ConsoleProcs();
			Assert.Matches(">P1</td><td>Abnormal Completion</td>", console);
			Assert.Matches(">P2</td><td>Skipped</td>", console);
			Assert.Contains("Run process on Agent ended with an exitcode of 2", console);
		}

		[Fact]
		public void AnIntermediateFileTheSourceDidNotProduceEndsTheDependencyAbnormally()
		{
			using var b = Browser.LogIn("alice", "alice1");
			using var s = new Scenario(b);
			// P1 ends normally without writing missing.txt, so the failure is reported on the FT
			// dependency row while P1 still shows Normal Completion.
			s.AddProc("P1", 0, null, "echo nothing");
			s.AddProc("P2", 2, null, "echo never");
			s.AddDependency("P1", "P2", "missing.txt");
			s.Click("Build App");
			s.WaitForStatus("Normal Build");

			s.Click("Run App");
			s.WaitForStatus("Abnormal Completion");
			var console = s.ConsoleProcs();
			Assert.Matches(">P1</td><td>Normal Completion</td>", console);
			Assert.Matches(">FT</td><td>Abnormal Completion</td>", console);
			Assert.Matches(">P2</td><td>Skipped</td>", console);
			Assert.Contains("Intermediate file &#39;missing.txt&#39; was not produced by the process.", console);
		}
	}
}
