using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace WebDedip.Tests
{
	/// <summary>The agent's handling of build output and of its processes.</summary>
	public class AgentTests
	{
		[Fact]
		public void ABuildThatWritesMuchToItsErrorsEndsNormal()
		{
			using var b = Browser.LogIn("alice", "alice1");
			using var s = new Scenario(b);
			// Some 160 KB of warnings, more than a pipe holds
			s.AddProc("P1", 0, "yes warning | head -n 20000 >&2; echo compiled", "echo run");

			s.Click("Build App");
			s.WaitForStatus("Normal Build", 30);
		}

		[Fact]
		public void OutputRequestsArrivingAtOnceForAProcessTheAgentNoLongerHoldsAllAnswer()
		{
			using var b = Browser.LogIn("bob", "bob1");
			using var s = new Scenario(b);
			var p1 = s.AddProc("P1", 0, null, "echo first");
			s.Click("Build App");
			s.WaitForStatus("Normal Build");
			s.Click("Run App");
			s.WaitForStatus("Normal Completion");

			// After a run without dependents the agent holds the process no more: each call has it asked of DedipServer anew
			var results = Task.WhenAll(Enumerable.Range(0, 8).Select(i => Task.Run(() => Browser.Soap(Browser.Agent + "DedipAgentWebService.asmx", "GetProcOutput",
				"<procId>" + p1 + "</procId><getErrors>" + (i % 2 == 1 ? "true" : "false") + "</getErrors>")))).Result;
			for (var i = 0; i < results.Length; i++)
				Assert.Equal(i % 2 == 1 ? "" : "first", results[i].Value.Trim());
		}
	}
}
