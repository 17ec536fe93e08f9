/*
 * Tests for applications and their input files that drive the site over HTTP through a Browser
 * session. Each test makes an app with a fresh name and finds its id by scraping the owner's tree
 * page. Each page action loads the page first and then posts its button or follows a link found in
 * it. Every test deletes the apps it made, so runs do not pile up data or collide on names.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace WebDedip.Tests
{
	/// <summary>
	/// Applications and their input files, through the pages the dialogs show (DedipApp.aspx,
	/// DedipFiles.aspx, UploadFiles.aspx) requested with the query strings dedip.js builds.
	/// </summary>
	public class AppTests
	{
		/// <summary>
		/// "T" plus the first ten hex digits of a GUID, e.g. "T3f2a9c01bd". It has only letters and
		/// digits, so it can go unescaped into query strings and the regexes below.
		/// </summary>
		static string NewName() => "T" + Guid.NewGuid().ToString("N").Substring(0, 10);

		/// <summary>
		/// Takes the owner id from the create call in ClientApp.aspx; if that call is missing, the
		/// failed match yields "" rather than null.
		/// </summary>
		static string UserId(Browser b) => Regex.Match(b.Get("ClientApp.aspx"), "dedipAppPopUp\\( 'create', '(\\d+)'").Groups[1].Value;

		/// <summary>Creates the app in DedipApp.aspx's create mode; returns the page's answer.</summary>
		static string Create(Browser b, string name, bool samd = false)
		{
			// The create page is loaded with an empty appId before posting. The samd checkbox is
			// only sent when wanted, with "on" as a checked box's value.
			b.Get("DedipApp.aspx?mode=create&ownerId=" + UserId(b) + "&appId=&appName=&samd=False&counter=0");
			return samd ? b.Post("createEditBtn", ("appName", name), ("description", "first"), ("samd", "on"))
				: b.Post("createEditBtn", ("appName", name), ("description", "first"));
		}

		/// <summary>The app's id in the owner's apps tree as the viewer sees it, or null when not listed.</summary>
		static string AppId(Browser b, string ownerId, string name, string mode = "edit")
		{
			// The tree page is HTML-decoded first, because the quotes in its attributes are
			// encoded. Only a call with the given mode matches, so an app listed for view only
			// gives null when asked for "edit".
			var m = Regex.Match(WebUtility.HtmlDecode(b.Get("DedipTreeView.aspx?ownerId=" + ownerId)), "dedipAppPopUp\\('" + mode + "','" + ownerId + "','(\\d+)','" + name + "'");
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>
		/// samd is always False here; the unsharing step in the last test swaps it for True.
		/// </summary>
		static string EditUrl(string ownerId, string appId, string name) =>
			"DedipApp.aspx?mode=edit&ownerId=" + ownerId + "&appId=" + appId + "&appName=" + name + "&samd=False&counter=0";

		static string FilesUrl(string ownerId, string appId, string name) =>
			"DedipFiles.aspx?typeFiles=input&mode=edit&ownerId=" + ownerId + "&appId=" + appId + "&procId=-1&appName=" + name + "&procName=";

		/// <summary>
		/// The browser is left on the page that deleteBtn returns, which the delete test then reads
		/// through b.Html.
		/// </summary>
		static void Delete(Browser b, string ownerId, string appId, string name)
		{
			b.Get(EditUrl(ownerId, appId, name));
			b.Post("deleteBtn");
		}

		/// <summary>Uploads input files in UploadFiles.aspx; each file names its file input (file0 to file4).</summary>
		static string Upload(Browser b, string ownerId, string appId, string name, params (string field, string fileName, byte[] content)[] files)
		{
			b.Get("UploadFiles.aspx?typeFiles=input&ownerId=" + ownerId + "&appId=" + appId + "&procId=-1&appName=" + name + "&procName=");
			// No plain form fields are sent, only the files, each under its named file input.
			return b.PostFiles("uploadBtn", new (string, string)[0], files);
		}

		/// <summary>
		/// Matches a link whose fileName is exactly this name, followed by action=download later in
		/// the URL. When no link is found, the result is "".
		/// </summary>
		static string DownloadLink(string filesHtml, string fileName) =>
			WebUtility.HtmlDecode(Regex.Match(filesHtml, "href=\"(DedipFileRequestHandler.ashx\\?[^\"]*fileName=" + fileName + "&[^\"]*action=download)\"").Groups[1].Value);

		[Fact]
		public void CreateListsTheAppAndRefusesTheSameNameAgain()
		{
			using var b = Browser.LogIn();
			string name = NewName(), owner = UserId(b);
			Assert.Contains("Application <b>" + name + "</b> was successfully created!", Create(b, name));
			string appId = AppId(b, owner, name);
			Assert.NotNull(appId);
			// The same name, sent a second time, must be refused.
			Assert.Contains("An application named <b>" + name + "</b> already exists.", Create(b, name));
			Delete(b, owner, appId, name);
		}

		[Fact]
		public void UpdateKeepsTheNewDescription()
		{
			using var b = Browser.LogIn();
			string name = NewName(), owner = UserId(b);
			Create(b, name);
			string appId = AppId(b, owner, name);
			b.Get(EditUrl(owner, appId, name));
			// Only the description is posted, over the edit page just loaded.
			Assert.Contains("was successfully updated.", b.Post("createEditBtn", ("description", "second")));
			Assert.Matches("<textarea[^>]*id=\"description\"[^>]*>\\s*second</textarea>", b.Get(EditUrl(owner, appId, name)));
			Delete(b, owner, appId, name);
		}

		[Fact]
		public void UploadedFilesAreListedWithSizesAndDownloadTheSameBytes()
		{
			using var b = Browser.LogIn();
			string name = NewName(), owner = UserId(b);
			Create(b, name);
			string appId = AppId(b, owner, name);
			// 1536 and 2560 bytes show as 1.5 KB and 2.5 KB at 1024 bytes per KB. Random content
			// makes the download comparison byte for byte.
			var one = new byte[1536];
			var two = new byte[2560];
			new Random().NextBytes(one);
			new Random().NextBytes(two);
			// The message checked names b.bin, the second file of the upload.
			Assert.Contains("File <b>b.bin</b> uploaded successfully.", Upload(b, owner, appId, name, ("file0", "a.txt", one), ("file1", "b.bin", two)));
			// Uploading a.txt again is refused; the Single check below shows it is still listed
			// only once.
			Assert.Contains("already exists", Upload(b, owner, appId, name, ("file0", "a.txt", one)));
			var files = b.Get(FilesUrl(owner, appId, name));
			Assert.Matches("a.txt.*?1.5 KB", files);
			Assert.Matches("b.bin.*?2.5 KB", files);
			Assert.Single(Regex.Matches(files, ">a.txt</div>"));
			Assert.Equal(one, b.GetBytes(DownloadLink(files, "a.txt")));
			Assert.Equal(two, b.GetBytes(DownloadLink(files, "b.bin")));

			// an apostrophe or a plus sign in a name stays whole in the page's scripts and links
			Upload(b, owner, appId, name, ("file0", "it's a+b.txt", new byte[] { 3 }));
			// Appending "'s" to appName puts an apostrophe into the names the page writes into its
			// scripts.
			files = b.Get(FilesUrl(owner, appId, name + "'s"));
			Assert.Contains("','it\\u0027s a+b.txt','", files);
			// The JavaScript-encoded name sits inside HTML-encoded quotes (&#39;).
			Assert.Contains("&#39;" + name + "\\u0027s&#39;", files);
			var link = WebUtility.HtmlDecode(Regex.Match(files, "href=\"(DedipFileRequestHandler.ashx\\?[^\"]*fileName=it[^\"]*action=download)\"").Groups[1].Value);
			// Parsing the query decodes it, so getting "a+b" back shows the plus was sent as %2B
			// and not as a space.
			Assert.Equal("it's a+b.txt", System.Web.HttpUtility.ParseQueryString(new Uri(new Uri(Browser.Server), link).Query)["fileName"]);
			Assert.Equal(new byte[] { 3 }, b.GetBytes(link));
			Delete(b, owner, appId, name);
		}

		[Fact]
		public void DelRemovesOneFile()
		{
			using var b = Browser.LogIn();
			string name = NewName(), owner = UserId(b);
			Create(b, name);
			string appId = AppId(b, owner, name);
			Upload(b, owner, appId, name, ("file0", "a.txt", new byte[] { 1 }), ("file1", "b.txt", new byte[] { 2 }));
			var files = b.Get(FilesUrl(owner, appId, name));
			// Here the delete link has action=delete before fileName, the reverse of the download
			// link's order.
			var del = WebUtility.HtmlDecode(Regex.Match(files, "href=\"(DedipFileRequestHandler.ashx\\?[^\"]*action=delete&fileName=a.txt)\"").Groups[1].Value);
			var download = DownloadLink(files, "a.txt");
			files = b.Get(del);
			// The request to the handler ends on DedipFiles.aspx, which shows the list after the
			// deletion.
			Assert.Contains("DedipFiles.aspx", b.Url);
			Assert.DoesNotContain(">a.txt</div>", files);
			Assert.Contains(">b.txt</div>", files);
			// A failed download of the removed file reaches the test as an AggregateException.
			Assert.Throws<AggregateException>(() => b.GetBytes(download));
			Delete(b, owner, appId, name);
		}

		[Fact]
		public void DeleteRemovesTheAppFromTheTreeAndItsDataFolder()
		{
			using var b = Browser.LogIn();
			string name = NewName(), owner = UserId(b);
			Create(b, name);
			string appId = AppId(b, owner, name);
			// The app's data folder is <data root>/Data/DedipServer/<owner>/<appId>, with the root
			// taken from WEBDEDIP_DATA or the default path.
			var folder = Path.Combine(Environment.GetEnvironmentVariable("WEBDEDIP_DATA") ?? "/var/lib/webdedip", "Data", "DedipServer", owner, appId);
			Assert.True(Directory.Exists(folder));
			Delete(b, owner, appId, name);
			Assert.Contains("was successfully deleted.", b.Html);
			Assert.Null(AppId(b, owner, name));
			Assert.False(Directory.Exists(folder));
		}

		[Fact]
		public void AnotherUserSeesOnlySamdAppsInViewMode()
		{
			using var alice = Browser.LogIn();
			using var bob = Browser.LogIn("bob", "bob1");
			string shared = NewName(), own = NewName(), owner = UserId(alice);
			Create(alice, shared, samd: true);
			Create(alice, own);
			// Bob should find only the samd app, in view mode.
			string sharedId = AppId(bob, owner, shared, "view"), ownId = AppId(bob, owner, own, "view");
			// The view page is fetched now and checked after cleanup, where its button must be
			// disabled.
			string view = bob.Get("DedipApp.aspx?mode=view&ownerId=" + owner + "&appId=" + sharedId + "&appName=" + shared + "&samd=True&counter=0");
			string ownAliceId = AppId(alice, owner, own);
			alice.Get(EditUrl(owner, ownAliceId, own));
			Assert.Contains("was successfully updated.", alice.Post("createEditBtn", ("samd", "on")));
			string sharedOnEditId = AppId(bob, owner, own, "view");
			// Loading with samd=True and posting samd as null should unshare the app again.
			alice.Get(EditUrl(owner, ownAliceId, own).Replace("samd=False", "samd=True"));
			alice.Post("createEditBtn", ("samd", null));
			string unsharedId = AppId(bob, owner, own, "view");
			// Both apps are deleted before any assertion, so a failing check still leaves no apps
			// behind.
			Delete(alice, owner, AppId(alice, owner, shared), shared);
			Delete(alice, owner, ownAliceId, own);
			Assert.NotNull(sharedId);
			Assert.Null(ownId);
			Assert.Matches("<input[^>]*name=\"createEditBtn\"[^>]*disabled", view);
			Assert.Equal(ownAliceId, sharedOnEditId);
			Assert.Null(unsharedId);
		}
	}
}
