/*
 * Checks logging in and out, a wrong password, a second login of a user who is already logged in,
 * and the redirect to the login page for a session that has not logged in.
 */
using System;
using Xunit;

namespace WebDedip.Tests
{
	public class LoginTests
	{
		[Fact]
		public void LogInLandsOnClientAppAndLogOutReturnsToLogin()
		{
			var b = Browser.LogIn("bob", "bob1");
			// remember me unticked: the login lasts as long as the browser session
			Assert.Equal(DateTime.MinValue, b.Cookies.GetCookies(new Uri(Browser.Server))[".DEDIPAUTH"].Expires);
			// b is not disposed; the logout is posted by hand from ClientApp.aspx, and the login
			// that follows, disposed at once, shows bob can log in again.
			b.Post("logoutBtn");
			Assert.Contains("LoginPage.aspx", b.Url);
			Assert.Contains("User bob has successfully logged out.", b.Html);
			using (Browser.LogIn("bob", "bob1")) { }
		}

		[Fact]
		public void WrongPasswordIsRefused()
		{
			var b = new Browser();
			b.Get("LoginPage.aspx");
			b.Post("loginBtn", ("username", "alice"), ("password", "wrong"));
			Assert.Contains("Invalid login", b.Html);
		}

		[Fact]
		public void SecondLogInOfALoggedInUserIsRefused()
		{
			using (Browser.LogIn())
			{
				var other = new Browser();
				other.Get("LoginPage.aspx");
				other.Post("loginBtn", ("username", "alice"), ("password", "alice1"));
				Assert.Contains("Another user is already logged in as \"alice\".", other.Html);
			}
		}

		[Fact]
		public void PageBeforeLogInGoesToLogin()
		{
			var b = new Browser();
			b.Get("ClientApp.aspx");
			Assert.Contains("LoginPage.aspx", b.Url);
		}
	}
}
