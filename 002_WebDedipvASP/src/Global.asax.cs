namespace WebDedip_vASP {
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Data.SqlClient;
	using System.IO;
	using System.Security;
	using System.Security.Principal;
	using System.Web;
	using System.Web.SessionState;
	using Microsoft.Win32;
	using log4net;
		
	public class Global : System.Web.HttpApplication {

		private static readonly ILog log = LogManager.GetLogger(typeof(Global));
		
		private System.ComponentModel.IContainer components = null;
		
		public Global() {
			InitializeComponent();
		}

		private static string dedipServerPath;

		public static string DedipServerPath {
			get { 
				return dedipServerPath;
			}
		}

		public static ILog Logger {
			get {
				return log;
			}
		}
		
		
		protected void Application_Start(object sender, EventArgs e) {
			
			// Logging is configured first so the startup messages are recorded.
			log4net.Config.DOMConfigurator.Configure();
			log.Info("DedipServer starting up.");
			
			// Retrieve dedip installation path
			using( RegistryKey webdedipKey = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\WebDedip", false ) ) {
				// Builds the data root from the installed path. The web service creates process
				// files under this root.
				dedipServerPath = webdedipKey.GetValue( "Path" ) + "\\Data\\DedipServer";
			}
			
			using( RegistryKey dedipServerKey = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\WebDedip\\DedipServer", true ) ) {
				// ShutDownCorrectly stays false while the server runs and is set to true only in
				// Application_End. Finding false here means the last run ended without that step,
				// so users left marked as logged in are logged out.
				if( !bool.Parse( (string) dedipServerKey.GetValue( "ShutDownCorrectly" ) ) ) {
					
					log.Info( "DedipServer was not shutdown correctly previously. Logging out any users who may still be logged in." );
					
					// Check if any users are logged in from last time, and logs them out if true
					DedipUserManager.LogoutAllUsers();
				}
				else {
					// Cleared now, so a crash before Application_End is detected at the next
					// start.
					dedipServerKey.SetValue( "ShutDownCorrectly", false );
				}
			}
			
			// resume unfinished building
			log.Info( "Attempting to continue previously building or running applications." );
			
			log.Info( "DedipServer started." );
		}
			
		protected void Application_End(object sender, EventArgs e) {
			
			log.Warn( "DedipServer shutting down." );
			
			log.Info( "Attempting to cancel any building or running applications.");

			using( RegistryKey dedipServerKey = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\WebDedip\\DedipServer", true ) ) {
										
				// Logout all users
				log.Info( "Logging out any users who may still be logged in." );
				// Users are logged out before the flag is set, so a failure here leaves the flag
				// false.
				DedipUserManager.LogoutAllUsers();

				// Flag as shutdown OK
				dedipServerKey.SetValue( "ShutDownCorrectly", true );
			}
			
			// Shut down last so the messages above are written out.
			log4net.LogManager.Shutdown();
		}
			
		protected void Session_Start(object sender, EventArgs e) {
			// used during an app upload
			Session.Add( "appStatus", "" );

			// used during application building
			Session.Add( "buildBatStatus", "" );

			// used during application running
			Session.Add( "runBatStatus", "" );
		}
			
		/// <summary>
		///	Stop app building and running app if not building.
		/// </summary>
		protected void Session_End(object sender, EventArgs e) {
			// clients can get to create DedipUserManager w/o authorizing
			if( Session[ "userId" ] != null ) {
			
				int ownerId = ( int ) Session[ "userId" ];
				
				// stop building/running
				AppManager.RemoveReadyActiveApps( ownerId );
			
				// set user status to offline
				DedipUserManager.LogoutUser( ownerId );
			
				// Since the session is ending (or the client has logged off), release all objects
				Session.RemoveAll();
			}
		}
			
		protected void Application_Error(object sender, EventArgs e) {

			// Logs the base exception because the outer one may only wrap it.
			log.Error( "Unhandled Exception.", Server.GetLastError().GetBaseException() );

			// clear the last error
			Server.ClearError();

			Server.Execute( "" );
		}
			
		protected void Application_BeginRequest(Object sender, EventArgs e) {
		}
			
		protected void Application_EndRequest(Object sender, EventArgs e) {
		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e) {
		}
		
		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {    
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
