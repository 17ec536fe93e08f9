using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WebDedip.Tests
{
	/// <summary>
	/// Drives the started program as its users do: a browser session (cookies, view state,
	/// postbacks) against DedipServer's pages, and SOAP calls to the two web services.
	/// </summary>
	public class Browser : IDisposable
	{
		public const string Server = "http://127.0.0.1/DedipServer/";
		public const string Agent = "http://127.0.0.1/DedipAgent1/";
		readonly HttpClient http;
		public string Url, Html;
		public readonly CookieContainer Cookies = new CookieContainer();

		public Browser()
		{
			http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(120) };
		}

		/// <summary>Logs in at LoginPage.aspx; Dispose logs out again, so the user can log in next time.</summary>
		public static Browser LogIn(string user = "alice", string password = "alice1")
		{
			var b = new Browser();
			b.Get("LoginPage.aspx");
			b.Post("loginBtn", ("username", user), ("password", password));
			Assert.EndsWith("ClientApp.aspx", b.Url);
			b.loggedIn = true;
			return b;
		}

		bool loggedIn;

		public void Dispose()
		{
			if (loggedIn) { Get("ClientApp.aspx"); Post("logoutBtn"); }
		}

		public string Get(string url)
		{
			var resp = http.GetAsync(Resolve(url)).Result;
			Url = resp.RequestMessage.RequestUri.ToString();
			Html = resp.Content.ReadAsStringAsync().Result;
			return Html;
		}

		public byte[] GetBytes(string url) => http.GetByteArrayAsync(Resolve(url)).Result;

		/// <summary>Posts the page's form back with its fields, the given values, and a clicked button
		/// (a name) or __EVENTTARGET (a name starting with "target:"); a null value leaves a field out.</summary>
		public string Post(string button, params (string name, string value)[] values)
		{
			var fields = Fields(Html);
			foreach (var v in values) if (v.value == null) fields.Remove(v.name); else fields[v.name] = v.value;
			if (button != null && button.StartsWith("target:")) { fields["__EVENTTARGET"] = button.Substring(7); fields["__EVENTARGUMENT"] = ""; }
			else if (button != null) fields[button] = "x";
			var action = Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
			var resp = http.PostAsync(new Uri(new Uri(Url), WebUtility.HtmlDecode(action)), new FormUrlEncodedContent(fields)).Result;
			Url = resp.RequestMessage.RequestUri.ToString();
			Html = resp.Content.ReadAsStringAsync().Result;
			return Html;
		}

		/// <summary>Posts the page's form as multipart/form-data, as a browser does with file inputs:
		/// its fields (with the given values), the clicked button, and the files (a field, a file name, the content).</summary>
		public string PostFiles(string button, (string name, string value)[] values, params (string field, string fileName, byte[] content)[] files)
		{
			var fields = Fields(Html);
			foreach (var v in values) fields[v.name] = v.value;
			fields[button] = "x";
			var form = new MultipartFormDataContent();
			foreach (var f in fields) form.Add(new StringContent(f.Value), f.Key);
			// every file input goes, an empty one without a file, as a browser sends them
			foreach (Match m in Regex.Matches(Html, "<input type=\"file\" name=\"([^\"]*)\""))
			{
				var f = Array.Find(files, x => x.field == m.Groups[1].Value);
				var file = new ByteArrayContent(f.content ?? new byte[0]);
				file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
				form.Add(file, m.Groups[1].Value, f.fileName ?? "\"\"");
			}
			var action = Regex.Match(Html, "<form[^>]*action=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
			var resp = http.PostAsync(new Uri(new Uri(Url), WebUtility.HtmlDecode(action)), form).Result;
			Url = resp.RequestMessage.RequestUri.ToString();
			Html = resp.Content.ReadAsStringAsync().Result;
			return Html;
		}

		/// <summary>The inputs a browser would send: text, hidden, password, checked boxes, selected options.</summary>
		public static Dictionary<string, string> Fields(string html)
		{
			var f = new Dictionary<string, string>();
			foreach (Match m in Regex.Matches(html, "<input[^>]*>", RegexOptions.IgnoreCase))
			{
				string tag = m.Value, name = Attr(tag, "name"), type = (Attr(tag, "type") ?? "text").ToLower();
				if (name == null || type == "submit" || type == "button" || type == "file" || tag.Contains("disabled")) continue;
				if ((type == "checkbox" || type == "radio") && !tag.Contains("checked")) continue;
				f[name] = Attr(tag, "value") ?? (type == "checkbox" ? "on" : "");
			}
			foreach (Match m in Regex.Matches(html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
			{
				var opt = Regex.Match(m.Groups[2].Value, "<option[^>]*selected[^>]*value=\"([^\"]*)\"|<option[^>]*value=\"([^\"]*)\"[^>]*selected", RegexOptions.IgnoreCase);
				if (!opt.Success) opt = Regex.Match(m.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"", RegexOptions.IgnoreCase);
				if (opt.Success) f[m.Groups[1].Value] = WebUtility.HtmlDecode(opt.Groups[1].Success ? opt.Groups[1].Value : opt.Groups[2].Value);
			}
			foreach (Match m in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
				f[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
			return f;
		}

		static string Attr(string tag, string name)
		{
			var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
			return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
		}

		string Resolve(string url) => url.StartsWith("http") ? url : Server + url;

		/// <summary>Calls a web method over SOAP and returns its response element.</summary>
		public static XElement Soap(string asmx, string method, string args = "")
		{
			using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
			var body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
				+ method + " xmlns=\"http://tempuri.org/\">" + args + "</" + method + "></soap:Body></soap:Envelope>";
			var req = new HttpRequestMessage(HttpMethod.Post, asmx) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
			req.Headers.Add("SOAPAction", "\"http://tempuri.org/" + method + "\"");
			var text = c.SendAsync(req).Result.Content.ReadAsStringAsync().Result;
			return XDocument.Parse(text).Root.Element(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/")).Elements().GetEnumerator() is var e && e.MoveNext() ? e.Current : null;
		}

		public static void WaitFor(Func<bool> done, int seconds = 60)
		{
			for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(500))
				if (DateTime.Now > end) throw new TimeoutException("condition not reached in " + seconds + " s");
		}
	}
}
