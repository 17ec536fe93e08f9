using System;
using System.Web;
using System.Web.UI;
using System.Web.Security;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Threading;
using log4net;

namespace WebDedip_vASP
{
	/// <summary>
	/// Login page. A GET with logout=true ends the current session.
	/// </summary>
	public class LoginPage : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label output;
		protected System.Web.UI.WebControls.TextBox username;
		protected System.Web.UI.WebControls.TextBox password;
		protected System.Web.UI.WebControls.Button loginBtn;
		protected System.Web.UI.WebControls.CheckBox rememberUser;
		protected Microsoft.Web.UI.WebControls.MultiPage multipage;
		protected Microsoft.Web.UI.WebControls.TabStrip loginTabStrip;
		
		private void Page_Load(object sender, System.EventArgs e)
		{    
			if ( !Page.IsPostBack )
			{
				string currentLoggedInUserName = ( Session[ "userName" ] == null ? "" : (string) Session[ "userName" ] );

				// Logout only runs when a user name is in the session, so a repeated logout link
				// shows no message.
				if ( Convert.ToBoolean( Request[ "logout" ] ) && !currentLoggedInUserName.Equals( "" ) )
				{
					Session.Abandon();
					FormsAuthentication.SignOut();
					output.Text = "User " + currentLoggedInUserName + " has successfully logged out.";
				}
			}
		}

		protected void OnLogin( Object sender, EventArgs e )
		{		
			int userId = -1;
			
			try 
			{	
				// Returns -2 when the name is already logged in elsewhere, -1 when the login is
				// invalid, and otherwise the user id.
				userId = DedipUserManager.AuthorizeUser( username.Text, password.Text, Request.UserHostAddress );

				switch( userId ) 
				{
					case -2: // another user already logged in
						output.Text = "Another user is already logged in as \"" + username.Text + "\".";
						break;
					case -1: // invalid
						output.Text = "Invalid login";
						break;
					default:
						// generate authentication ticket
						HttpCookie authenticationticket = FormsAuthentication.GetAuthCookie( username.Text, rememberUser.Checked );
						// Without "remember", the cookie has no expiry and lasts only for the
						// browser session.
						if( rememberUser.Checked )
							authenticationticket.Expires = DateTime.Now + new TimeSpan( 7, 0, 0, 0 );  // expire in 7 days
						Response.Cookies.Add( authenticationticket );				
						
						// set session variables and cache	
						Session.Add( "userName", username.Text );	
						Session.Add( "userId", userId );

						Response.Redirect( "ClientApp.aspx" );
						break;
				}
			}
			catch ( ThreadAbortException )
			{
				// thrown by the programmed Response.Redirect(), so can just ignore
			}
			catch ( Exception ex )
			{
				using( NDC.Push( username.Text ) )
				{
					Global.Logger.Error( "Error during log in.", ex );
				}

				// The message is JavaScript-encoded because it goes inside a quoted script string.
				Response.Write( "<script>alert( 'Error during log in: " + HttpUtility.JavaScriptStringEncode( ex.Message ) + "' );</script>" );
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler( this.Page_Load );
		}
		#endregion
	}
}
