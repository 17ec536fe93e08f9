using System;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace WebDedip.Tests
{
	/// <summary>
	/// An interactive process asks for a value while it runs: its run.bat writes
	/// ..\Temp\InputRequest&lt;procId&gt;.xml, waits for ..\Temp\InputValues&lt;procId&gt;.xml and greets
	/// the name it gets in ..\Output\greeting.txt; the user answers in InputRequest.aspx.
	/// </summary>
	public class InputRequestTests
	{
		const string Valid = "<InputRequests><InputRequest Id=\"Name\"><Label>Your name</Label><TextBox>World</TextBox><Tooltip>Whom to greet</Tooltip></InputRequest></InputRequests>";

		static string RunBat(string request) =>
			"id=$(basename $(dirname $(pwd)))\ncat > ../Temp/InputRequest$id.xml <<'EOF'\n" + request + "\nEOF\n"
			+ "i=0; while [ ! -f ../Temp/InputValues$id.xml ] && [ $i -lt 120 ]; do sleep 1; i=$((i+1)); done\nsleep 1\n"
			+ "echo \"Hello $(sed -n 's:.*<InputValue Id=\"Name\">\\(.*\\)</InputValue>.*:\\1:p' ../Temp/InputValues$id.xml)\" > ../Output/greeting.txt\n";

		/// <summary>The Input Request link the operator console shows for the app's process, once there is one.</summary>
		static string InputRequestLink(Scenario s)
		{
			var select = Regex.Match(s.Console(), ">" + s.Name + "</td>.*?__doPostBack\\(&#39;([^&]*)&#39;,&#39;&#39;\\)\">Processes<", RegexOptions.Singleline).Groups[1].Value;
			return WebUtility.HtmlDecode(Regex.Match(s.B.Post("target:" + select), "href=\"(InputRequest.aspx\\?[^\"]*)\"").Groups[1].Value);
		}

		/// <summary>Builds and runs an app whose one interactive process asks with the given request, opens
		/// the request from the console, answers it, and checks the greeting the run ends with.</summary>
		static void Run(string request, Action<Browser> answer, string greeting)
		{
			using var b = Browser.LogIn("bob", "bob1");
			using var s = new Scenario(b);
			var procId = s.AddProc("P1", 0, null, RunBat(request), interactive: true);
			s.Click("Build App");
			s.WaitForStatus("Normal Build");
			s.Click("Run App");
			var link = "";
			Browser.WaitFor(() => (link = InputRequestLink(s)) != "");
			b.Get(link);
			answer(b);
			s.WaitForStatus("Normal Completion");
			Assert.Equal(greeting, s.Download(procId, "P1", "output", "greeting.txt"));
		}

		[Fact]
		public void TheValueTypedIntoTheRequestReachesTheProcess()
		{
			Run(Valid, b =>
			{
				Assert.Equal("World", Browser.Fields(b.Html)["Name"]);
				Assert.Contains("Your name", b.Html);
				Assert.Contains("Whom to greet", b.Html);
				b.Post("sendIRBtn", ("Name", "Ada"));
				Assert.Contains("window.close()", b.Html);
			}, "Hello Ada\n");
		}

		[Fact]
		public void AMalformedRequestShowsTheInvalidRequestTableAndIgnoreLetsTheRunGoOn()
		{
			Run(Valid.Substring(0, 60), b =>
			{
				Assert.Contains("Validation of input request file failed!", b.Html);
				Assert.Contains("value=\"Download validation errors\"", b.Html);
				Assert.DoesNotContain("sendIRBtn", b.Html);
				b.Post("ignoreIRBtn");
				Assert.Contains("window.close()", b.Html);
			}, "Hello \n");
		}
	}
}
