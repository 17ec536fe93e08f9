using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WebDedip.Tests
{
	/// <summary>
	/// An application made as a user makes it, through the dialog pages requested with the query
	/// strings dedip.js builds: processes with their batch files (run by /bin/sh here), input
	/// files, dependencies, then Build App and Run App, watched in the operator console.
	/// </summary>
	public class Scenario : IDisposable
	{
		public readonly Browser B;
		public readonly string Owner, AppId, Name;

		public Scenario(Browser b)
		{
			B = b;
			Name = "S" + Guid.NewGuid().ToString("N").Substring(0, 10);
			b.Get("DedipApp.aspx?mode=create&ownerId=&appId=&appName=&samd=False&counter=0");
			b.Post("createEditBtn", ("appName", Name), ("description", "scenario"));
			var m = Regex.Match(b.Html, "appDetailPopUp\\(&#39;edit&#39;,&#39;(\\d+)&#39;,&#39;(\\d+)&#39;");
			Assert.True(m.Success, b.Html);
			Owner = m.Groups[1].Value;
			AppId = m.Groups[2].Value;
		}

		string AppPage => $"DedipApp.aspx?mode=edit&ownerId={Owner}&appId={AppId}&appName={Name}&samd=False&counter=0";

		string ProcPage(string procId, string procName, int row) => $"DedipProc.aspx?mode=edit&ownerId={Owner}&appId={AppId}&procId={procId}&procName={procName}&appName={Name}&procRow={row}&procCol=0";

		/// <summary>Creates a process on Agent1 with its build.bat (null: no source build) and run.bat; returns its id.</summary>
		public string AddProc(string name, int row, string buildBat, string runBat, bool interactive = false)
		{
			B.Get($"DedipProc.aspx?mode=create&ownerId={Owner}&appId={AppId}&procId=&procName=&appName={Name}&procRow={row}&procCol=0");
			var values = new[] { ("procName", name), ("execTime", "00:01:00"), ("nodesPDL", "1"),
				("sourceBuild", buildBat == null ? null : "on"), ("interactive", interactive ? "on" : null) };
			B.Post("createBtn", values);
			var procId = Regex.Match(B.Html, "procFilesPopUp\\([^)]*&#39;(\\d+)&#39;\\)").Groups[1].Value;
			Assert.NotEqual("", procId);
			B.Get($"UploadFiles.aspx?typeFiles=proc&ownerId={Owner}&appId={AppId}&procId={procId}&appName={Name}&procName={name}");
			var run = ("file1", "run.bat", Encoding.ASCII.GetBytes(runBat));
			var uploaded = buildBat == null
				? B.PostFiles("uploadBtn", new[] { ("fileType1", "radBtnE_1") }, run)
				: B.PostFiles("uploadBtn", new[] { ("fileType1", "radBtnE_1") }, ("file0", "build.bat", Encoding.ASCII.GetBytes(buildBat)), run);
			Assert.True(uploaded.Contains("<b>run.bat</b> uploaded successfully"), uploaded);
			B.Get(ProcPage(procId, name, row));
			B.Post("procFiles");
			return procId;
		}

		/// <summary>Uploads an input file of the app and has the process choose it.</summary>
		public void AddInputFile(string procId, string procName, int row, string fileName, string content)
		{
			B.Get($"UploadFiles.aspx?typeFiles=input&ownerId={Owner}&appId={AppId}&procId=-1&appName={Name}&procName=");
			B.PostFiles("uploadBtn", new (string, string)[0], ("file0", fileName, Encoding.ASCII.GetBytes(content)));
			B.Get(ProcPage(procId, procName, row));
			var fileId = Regex.Match(B.Html, "value=\"(\\d+)\">" + Regex.Escape(fileName) + "</option>").Groups[1].Value;
			B.Post("createBtn", ("inputFilesLB", fileId));
		}

		/// <summary>A dependency in row 1 from source to dest carrying the named files.</summary>
		public void AddDependency(string source, string dest, params string[] files)
		{
			B.Get($"Dependency.aspx?depId=-1&mode=edit&appId={AppId}&row=1&col=0");
			B.Post("target:sourcePDL", ("sourcePDL", Option(source)));
			B.Post("continueBtn", ("destPDL", Option(dest)));
			B.Get(Regex.Match(B.Html, "top.returnValue=\"(IntermediateFiles.aspx[^\"]*)\"").Groups[1].Value);
			foreach (var f in files)
				B.Post("addBtn", ("fileNameTxt", f), ("fileSizeTxt", "1"));
		}

		string Option(string text) => Regex.Match(B.Html, "value=\"(\\d+)\">" + text + "</option>").Groups[1].Value;

		/// <summary>Clicks the application's Build App or Run App button.</summary>
		public void Click(string buttonText)
		{
			B.Get(AppPage);
			Assert.Contains("value=\"" + buttonText + "\"", Regex.Match(B.Html, "<input[^>]*name=\"buildRunBtn\"[^>]*>").Value);
			B.Post("buildRunBtn");
		}

		/// <summary>Waits until the application's status in the operator console is the given one.</summary>
		public void WaitForStatus(string status, int seconds = 90)
		{
			Browser.WaitFor(() => Regex.IsMatch(Console(), ">" + Name + "</td><td>" + status + "</td>"), seconds);
		}

		public string Console() => B.Get("OprConsole.aspx");

		/// <summary>Chooses the application in the console (its Processes link), so that its
		/// processes and its alerts show; returns the page.</summary>
		public string ConsoleProcs(string command = "Processes")
		{
			var row = Regex.Match(Console(), "<tr[^>]*>\\s*<td>" + Name + "</td>.*?</tr>", RegexOptions.Singleline).Value;
			return B.Post("target:" + Regex.Match(row, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;&#39;\\)\">" + command + "<").Groups[1].Value);
		}

		/// <summary>The content of a process's file, through the Dnld link of its files page.</summary>
		public string Download(string procId, string procName, string typeFiles, string fileName)
		{
			var files = B.Get($"DedipFiles.aspx?typeFiles={typeFiles}&mode=view&ownerId={Owner}&appId={AppId}&procId={procId}&appName={Name}&procName={procName}");
			var link = Regex.Match(files, "href=\"(DedipFileRequestHandler.ashx\\?[^\"]*fileName=" + Regex.Escape(fileName) + "&[^\"]*action=download)\"").Groups[1].Value;
			Assert.NotEqual("", link);
			return Encoding.UTF8.GetString(B.GetBytes(WebUtility.HtmlDecode(link)));
		}

		public void Dispose()
		{
			B.Get(AppPage);
			B.Post("deleteBtn");
		}
	}
}
