/*
 * Exercises creating and deleting an application's processes, dependencies and intermediate files
 * through the same dialog pages a browser opens, each test on a fresh app that a finally block
 * deletes. Helpers build page URLs from an App's owner id, app id, name and row count, scrape ids
 * and postback targets out of the returned HTML, and leave the Browser on the page that the next
 * step posts back. Checks are made on the result message, the files grid, the button matrix and
 * the dependency picture.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WebDedip.Tests
{
	/// <summary>
	/// An application's processes and dependencies: the dialog pages requested with the query
	/// strings dedip.js builds, and posted back as a browser does.
	/// </summary>
	public class ProcTests
	{
		/// <summary>
		/// Owner and Id come from the page returned after creation, Rows from the last number
		/// captured there; Rows becomes numRows in the matrix and picture URLs.
		/// </summary>
		class App { public string Owner, Id, Name, Rows; }

		static App CreateApp(Browser b)
		{
			var name = "T" + DateTime.Now.ToString("HHmmssfff");
			b.Get("DedipApp.aspx?mode=create&ownerId=&appId=&appName=&samd=&counter=");
			b.Post("createEditBtn", ("appName", name), ("description", "issue 5"));
			// Of the popup's arguments, the owner id, app id and last number are captured; the
			// name and the fourth argument are skipped.
			var m = Regex.Match(b.Html, "appDetailPopUp\\(&#39;edit&#39;,&#39;(\\d+)&#39;,&#39;(\\d+)&#39;,&#39;[^&]*&#39;,&#39;\\d+&#39;,&#39;(\\d+)&#39;\\)");
			Assert.True(m.Success, b.Html);
			return new App { Owner = m.Groups[1].Value, Id = m.Groups[2].Value, Name = name, Rows = m.Groups[3].Value };
		}

		static string AppPage(App a) => $"DedipApp.aspx?mode=edit&ownerId={a.Owner}&appId={a.Id}&appName={a.Name}&samd=False&counter=0";

		static void DeleteApp(Browser b, App a)
		{
			b.Get(AppPage(a));
			b.Post("deleteBtn");
		}

		static string Matrix(Browser b, App a) => b.Get($"ButtonMatrix.aspx?mode=edit&ownerId={a.Owner}&appId={a.Id}&appName={a.Name}&numRows={a.Rows}");

		static string Picture(App a) => $"DependencyImgHandler.ashx?appId={a.Id}&numRows={a.Rows}";

		/// <summary>DedipProc.aspx in create mode; leaves the page (then in edit mode) in b.</summary>
		static string CreateProc(Browser b, App a, string name, int row, int col)
		{
			b.Get($"DedipProc.aspx?mode=create&ownerId={a.Owner}&appId={a.Id}&procId=&procName=&appName={a.Name}&procRow={row}&procCol={col}");
			b.Post("createBtn", ("procName", name), ("execTime", "00:00:10"));
			// Returns the text of the result div, which holds the success or refusal message.
			return Result(b.Html);
		}

		static string Result(string html) => Regex.Match(html, "<div id=\"result\">(.*?)</div>", RegexOptions.Singleline).Groups[1].Value;

		static string Grid(string html) => Regex.Match(html, "<table[^>]*id=\"filesDataGrid\".*?</table>", RegexOptions.Singleline).Value;

		/// <summary>
		/// Finds the postback target of the first link with the given text, to post as target:
		/// through Browser.Post.
		/// </summary>
		static string Link(string html, string text) => Regex.Match(html, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;&#39;\\)\">" + text + "<").Groups[1].Value;

		/// <summary>
		/// Maps an option's visible text to its numeric value; the text goes into the regex
		/// unescaped.
		/// </summary>
		static string Option(string html, string text) => Regex.Match(html, "value=\"(\\d+)\">" + text + "</option>").Groups[1].Value;

		/// <summary>On a DedipProc.aspx page in edit mode: Process Files, upload build.bat (source) and
		/// run.bat (executable) in UploadFiles.aspx, close the dialog (procFiles posts back).</summary>
		static void UploadBats(Browser b, App a)
		{
			// The proc page is saved so it can be restored below; without that, Post would send
			// the upload page's form instead of the proc page's.
			var (url, html) = (b.Url, b.Html);
			var procId = Regex.Match(html, "procFilesPopUp\\([^)]*&#39;(\\d+)&#39;\\)").Groups[1].Value;
			b.Get($"UploadFiles.aspx?typeFiles=proc&ownerId={a.Owner}&appId={a.Id}&procId={procId}&appName={a.Name}&procName=P1");
			var uploaded = b.PostFiles("uploadBtn", new[] { ("fileType1", "radBtnE_1") },
				("file0", "build.bat", Encoding.ASCII.GetBytes("echo build\n")), ("file1", "run.bat", Encoding.ASCII.GetBytes("echo run\n")));
			Assert.Contains("<b>run.bat</b> uploaded successfully", uploaded);
			(b.Url, b.Html) = (url, html);
			b.Post("procFiles");
		}

		/// <summary>Dependency.aspx for a new dependency in row 1, then its IntermediateFiles.aspx as the dialog frame shows it next.</summary>
		static void CreateDep(Browser b, App a, int col, string source, string dest)
		{
			b.Get($"Dependency.aspx?depId=-1&mode=edit&appId={a.Id}&row=1&col={col}");
			// Posting sourcePDL as the event target makes the page post back with the chosen
			// source before the destination is picked with Continue.
			b.Post("target:sourcePDL", ("sourcePDL", Option(b.Html, source)));
			b.Post("continueBtn", ("destPDL", Option(b.Html, dest)));
			var next = Regex.Match(b.Html, "top.returnValue=\"(IntermediateFiles.aspx[^\"]*)\"").Groups[1].Value;
			// The query string must name source and destination in that order, so a swapped pair
			// fails here.
			Assert.Contains("sourceProcName=" + source + "&destProcName=" + dest + "&", next);
			b.Get(next);
		}

		static void AssertBuildAppEnabled(Browser b, App a)
		{
			// Reloads the app page and checks its buildRunBtn input: labelled Build App and not
			// disabled.
			var btn = Regex.Match(b.Get(AppPage(a)), "<input[^>]*name=\"buildRunBtn\"[^>]*>").Value;
			Assert.Contains("value=\"Build App\"", btn);
			Assert.DoesNotContain("disabled", btn);
		}

		[Fact]
		public void ProcsShowInTheMatrixAndADuplicateNameIsRefused()
		{
			using var b = Browser.LogIn("bob", "bob1");
			var a = CreateApp(b);
			try
			{
				var empty = Matrix(b, a);
				Assert.Contains("value=\"Process 0,0\" onclick=\"dedipProcPopUp(&#39;create&#39;", empty);
				Assert.DoesNotContain("background=", empty);

				Assert.Contains("was successfully created", CreateProc(b, a, "P1", 0, 0));
				// The duplicate at 2,0 is refused, so that cell is still free and P2 is created
				// there next.
				Assert.Contains("<b>P1</b> already exists", CreateProc(b, a, "P1", 2, 0));
				Assert.Contains("was successfully created", CreateProc(b, a, "P2", 2, 0));

				var m = Matrix(b, a);
				Assert.Single(Regex.Matches(m, "value=\"P1\""));
				Assert.Contains("background-color:SkyBlue;\" value=\"P1\"", m);
				Assert.Contains("background-color:SkyBlue;\" value=\"P2\"", m);
				Assert.Contains("value=\"Dependency 1,0\" onclick=\"depPopUp(&#39;-1&#39;", m);
				// The picture URL is expected HTML-encoded, with each & written as &amp;.
				Assert.Contains("background=\"" + WebUtility.HtmlEncode(Picture(a)) + "\"", m);
			}
			finally { DeleteApp(b, a); }
		}

		[Fact]
		public void UploadingBuildAndRunBatMakesTheProcAndItsAppConfigured()
		{
			using var b = Browser.LogIn("bob", "bob1");
			var a = CreateApp(b);
			try
			{
				CreateProc(b, a, "P1", 0, 0);
				// Before any upload, run.bat is not marked uploaded; after UploadBats, both boxes
				// are checked.
				Assert.DoesNotMatch("<input id=\"runBatUploaded\"[^>]*checked", b.Html);
				UploadBats(b, a);
				Assert.Matches("<input id=\"buildBatUploaded\"[^>]*checked", b.Html);
				Assert.Matches("<input id=\"runBatUploaded\"[^>]*checked", b.Html);
				AssertBuildAppEnabled(b, a);
			}
			finally { DeleteApp(b, a); }
		}

		[Fact]
		public void DependencyCarriesIntermediateFilesAndRefusesBadOnes()
		{
			using var b = Browser.LogIn("bob", "bob1");
			var a = CreateApp(b);
			try
			{
				foreach (var (name, row, col) in new[] { ("P1", 0, 0), ("P3", 0, 1), ("P2", 2, 0), ("P4", 2, 1) })
					CreateProc(b, a, name, row, col);
				// Picture bytes before any dependency, compared at the end to show that the
				// dependencies changed the image.
				var noDeps = b.GetBytes(Picture(a));

				// the second source, and the second of its destinations
				CreateDep(b, a, 0, "P3", "P4");
				b.Post("addBtn", ("fileNameTxt", "out.txt"), ("fileSizeTxt", "1"));
				Assert.Matches("<td>1</td><td><a[^>]*>Delete</a> out.txt</td>", Grid(b.Html));
				// A blank name and a negative size are each refused with a result message.
				b.Post("addBtn", ("fileNameTxt", ""), ("fileSizeTxt", "1"));
				Assert.Contains("cannot be left blank", Result(b.Html));
				b.Post("addBtn", ("fileNameTxt", "neg.txt"), ("fileSizeTxt", "-1"));
				Assert.Contains("at least 0 KB", Result(b.Html));

				b.Post("target:" + Link(b.Html, "Edit"));
				// The size box of the row in edit mode has a generated name ending in $fileSize,
				// so it is found in the page rather than written out.
				var size = Regex.Match(b.Html, "name=\"([^\"]*\\$fileSize)\"").Groups[1].Value;
				// While editing, the file name is disabled, and only the size changes, from 1 to
				// 2.
				Assert.Matches("value=\"out.txt\"[^>]*disabled", Grid(b.Html));
				b.Post("target:" + Link(b.Html, "Update"), (size, "2"));
				Assert.Matches("<td>2</td><td><a[^>]*>Delete</a> out.txt</td>", Grid(b.Html));

				// P4 receives out.txt from P3 already
				CreateDep(b, a, 1, "P1", "P4");
				// The same file from P1 to P4 is refused because P3 already sends out.txt to P4.
				b.Post("addBtn", ("fileNameTxt", "out.txt"), ("fileSizeTxt", "1"));
				Assert.Contains("another process is transferring intermediate file <b>out.txt</b> to process <b>P4</b>", Result(b.Html));
				Assert.DoesNotContain("out.txt", Grid(b.Html));

				var m = Matrix(b, a);
				Assert.Contains("background-color:SkyBlue;\" value=\"P2\"", m);
				Assert.DoesNotContain("background-color:SkyBlue;\" value=\"P4\"", m);
				// Two dependencies were made, P3 to P4 and P1 to P4, so the matrix shows two FT
				// buttons.
				Assert.Equal(2, Regex.Matches(m, "value=\"FT\" onclick=\"depPopUp").Count);
				Assert.NotEqual(noDeps, b.GetBytes(Picture(a)));
			}
			finally { DeleteApp(b, a); }
		}

		[Fact]
		public void DeletingFileDependencyAndProcLeavesAConfiguredApp()
		{
			using var b = Browser.LogIn("bob", "bob1");
			var a = CreateApp(b);
			try
			{
				CreateProc(b, a, "P1", 0, 0);
				UploadBats(b, a);
				CreateProc(b, a, "P2", 2, 0);
				// CreateProc leaves P2's page in edit mode, whose files popup call carries P2's
				// id.
				var p2 = Regex.Match(b.Html, "procFilesPopUp\\([^)]*&#39;(\\d+)&#39;\\)").Groups[1].Value;
				CreateDep(b, a, 0, "P1", "P2");
				b.Post("addBtn", ("fileNameTxt", "out.txt"), ("fileSizeTxt", "1"));
				b.Post("target:" + Link(b.Html, "Delete"));
				Assert.DoesNotContain("out.txt", Grid(b.Html));

				b.Get($"Dependency.aspx?depId=-1&mode=edit&appId={a.Id}&row=1&col=1");
				Assert.Contains("alert( 'No more dependencies are possible in Row 1", b.Html);

				// an existing dependency opens its intermediate files straight away
				var dep = Regex.Match(Matrix(b, a), "depPopUp\\(&#39;(\\d+)&#39;").Groups[1].Value;
				b.Get($"Dependency.aspx?depId={dep}&mode=edit&appId=&row=&col=");
				b.Get(Regex.Match(b.Html, "top.returnValue=\"(IntermediateFiles.aspx[^\"]*)\"").Groups[1].Value);
				b.Post("delBtn");
				Assert.Contains("This dependency has been successfully deleted.", b.Html);

				b.Get($"DedipProc.aspx?mode=edit&ownerId={a.Owner}&appId={a.Id}&procId={p2}&procName=P2&appName={a.Name}&procRow=2&procCol=0");
				b.Post("delBtn");
				Assert.Contains("Process \"P2\" was successfully deleted", b.Html);

				var m = Matrix(b, a);
				Assert.Contains("value=\"P1\"", m);
				Assert.DoesNotContain("value=\"P2\"", m);
				Assert.DoesNotContain("value=\"FT\"", m);
				AssertBuildAppEnabled(b, a);

				// an apostrophe in a process name stays inside the page's script strings
				CreateProc(b, a, "it's", 4, 0);
				Assert.Contains("&#39;it\\u0027s&#39;", b.Html);
				// CreateProc left the new process's page in edit mode, so its delete button can be
				// posted at once.
				b.Post("delBtn");
				Assert.Contains("Process \"it\\u0027s\" was successfully deleted", b.Html);
			}
			finally { DeleteApp(b, a); }
		}
	}
}
