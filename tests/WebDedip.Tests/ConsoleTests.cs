using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace WebDedip.Tests
{
	/// <summary>
	/// The operator console (issue 8): an app whose P1 prints a line, sleeps and prints another is
	/// watched, suspended, resumed, aborted and restarted there, and P1's output is asked of its agent.
	/// </summary>
	public class ConsoleTests
	{
		static void Run(Scenario s, int sleep)
		{
			s.AddProc("P1", 0, null, "echo first; echo warning >&2; sleep " + sleep + "; echo second");
			s.Click("Build App");
			s.WaitForStatus("Normal Build");
			s.Click("Run App");
			// The app shows Running as it starts, its process just after
			Browser.WaitFor(() => Regex.IsMatch(s.ConsoleProcs(), ">P1</td><td>Running</td>"));
		}

		/// <summary>Aborts the run if it still goes, so that it does not outlive the app the
		/// scenario deletes.</summary>
		static void EndRun(Scenario s)
		{
			s.ConsoleProcs("Abort");
			s.WaitForStatus("(Normal|Abnormal) Completion", 15);
		}

		/// <summary>P1's Output (or Errors) link in the console, as ProcOutputRequest.aspx shows it.</summary>
		static string Output(Scenario s, string link = "Output")
		{
			var url = Regex.Match(s.ConsoleProcs(), "href=\"(ProcOutputRequest.aspx\\?[^\"]*)\"[^>]*>" + link + "<").Groups[1].Value;
			Assert.NotEqual("", url);
			var page = s.B.Get(WebUtility.HtmlDecode(url));
			return WebUtility.HtmlDecode(Regex.Match(page, "<textarea[^>]*>(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value).Trim();
		}

		[Fact]
		public void ARunningAppIsListedWithItsCountersAndItsProcessOnItsAgent()
		{
			using var b = Browser.LogIn("bob", "bob1");
			using var s = new Scenario(b);
			Run(s, 10);
			try
			{
				// Building, Ready, Pending, Running
				Assert.Matches(">" + s.Name + "</td><td>Running</td><td>0</td><td>0</td><td>0</td><td>1</td>", s.Console());
				Assert.Matches(">P1</td><td>Running</td><td>Agent1</td>", s.ConsoleProcs());
			}
			finally { EndRun(s); }
		}

		[Fact]
		public void TheOutputRequestShowsWhatTheProcessPrintedWhileItRunsAndAllOfItAfter()
		{
			using var b = Browser.LogIn("bob", "bob1");
			using var s = new Scenario(b);
			Run(s, 10);
			try
			{
				Browser.WaitFor(() => Output(s) == "first", 8);
				s.WaitForStatus("Normal Completion");
			}
			finally { EndRun(s); }
			Assert.Equal("first\nsecond", Output(s));
			Assert.Equal("warning", Output(s, "Errors"));
		}

		[Fact]
		public void SuspendResumeAndAbortReachTheAgentAndRestartRunsTheAppAgain()
		{
			using var b = Browser.LogIn("bob", "bob1");
			using var s = new Scenario(b);
			Run(s, 20);
			try
			{
				// The process has started on its agent
				Browser.WaitFor(() => Output(s) == "first", 8);
				s.ConsoleProcs("Suspend");
				s.WaitForStatus("Suspended", 10);
				Assert.Matches(">P1</td><td>Suspended</td>", s.ConsoleProcs());
				s.ConsoleProcs("Resume");
				s.WaitForStatus("Running", 10);

				// Well before the 20 s the process sleeps
				s.ConsoleProcs("Abort");
				s.WaitForStatus("Abnormal Completion", 8);
				Assert.Matches(">P1</td><td>Abnormal Completion</td>", s.ConsoleProcs());

				s.ConsoleProcs("Restart");
				s.WaitForStatus("Normal Completion", 40);
			}
			finally { EndRun(s); }
		}
	}
}
