using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace WebDedip_vASP
{
	/// <summary>
	/// Operator console that lists the logged-in owner's apps, the chosen app's processes and their
	/// alerts, and offers app commands.
	/// </summary>
	public class OprConsole : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.Button alertsBtn;
		protected Microsoft.Web.UI.WebControls.TabStrip tabStrip;
		protected Microsoft.Web.UI.WebControls.MultiPage multipage;
		protected System.Web.UI.WebControls.Button refreshBtn;
		protected System.Web.UI.WebControls.DataGrid appsDataGrid;
		protected System.Web.UI.WebControls.DataGrid procsDataGrid;
		protected System.Web.UI.WebControls.TextBox refreshTimeTxtBox;
		protected System.Web.UI.WebControls.TextBox alertsTxtBox;

		// The statuses of a process that has been started on its agent.
		private static readonly string[] runStatuses = {"Running", "Suspending", "Suspended", "Resuming", "Aborting", "Normal Completion", "Abnormal Completion"};

		#region Web Form Designer generated code
		protected override void OnInit( EventArgs e )
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit( e );
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler( this.Page_Load );
			this.PreRender += new System.EventHandler( this.Page_PreRender );
		}
		#endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Don't Cache the web page - it shows the apps as they are now.
			Response.Cache.SetCacheability( HttpCacheability.NoCache );
		}

		// Every postback (refresh, a command, a tab) shows the owner's apps, the chosen one's procs and its alerts as they are now.
		private void Page_PreRender(object sender, System.EventArgs e)
		{
			// Needs a logged-in session, because Session["userId"] is set only by LoginPage on
			// success.
			ArrayList apps = AppManager.GetOwnerApps( (int) Session[ "userId" ] );
			// The app chosen earlier stays selected while it is still among the owner's apps, and
			// otherwise the first app is used. With no apps, IndexOf gives -1 and nothing is
			// selected.
			App app = ( apps.Count > 0 ) ? (App) apps[ 0 ] : null;
			foreach( App a in apps )
				if( ViewState[ "appId" ] != null && a.AppId == (int) ViewState[ "appId" ] )
					app = a;

			appsDataGrid.DataSource = apps;
			appsDataGrid.DataBind();
			appsDataGrid.SelectedIndex = apps.IndexOf( app );
			procsDataGrid.DataSource = ( app == null ) ? null : app.AppProcs;
			procsDataGrid.DataBind();

			StringBuilder alerts = new StringBuilder();
			if( app != null )
			{
				// Stored so the next postback keeps the same app.
				ViewState[ "appId" ] = app.AppId;
				foreach( string error in app.AppErrors )
					alerts.Append( app.AppName + ":  " + error + "\n" );
				foreach( Proc proc in app.AppProcs )
					foreach( string error in proc.ProcErrors )
						alerts.Append( proc.ProcName + ":  " + error + "\n" );
			}
			alertsTxtBox.Text = alerts.ToString();

			int refreshTime;
			// The value is in seconds, so 30 gives a 30000 ms timer. Text that is not a number, or
			// a value of 0 or less, turns auto-refresh off. Each timed click posts back and passes
			// through here again, so the refresh keeps repeating.
			if( int.TryParse( refreshTimeTxtBox.Text, out refreshTime ) && refreshTime > 0 )
				RegisterStartupScript( "refresh", "<script>setTimeout( function() { document.getElementById( '" + refreshBtn.ClientID + "' ).click(); }, " + refreshTime * 1000 + " );</script>" );
		}

		// Any command chooses its app. A command the app's status does not allow is ignored.
		protected void AppCommand( object source, DataGridCommandEventArgs e )
		{
			int appId = (int) appsDataGrid.DataKeys[ e.Item.ItemIndex ];
			App app = AppManager.GetApp( appId );
			ViewState[ "appId" ] = appId;
			// The id is stored even when the app is gone; PreRender then falls back to the first
			// app.
			if( app == null )
				return;

			if( e.CommandName.Equals( "Suspend" ) && app.AppStatus.Equals( "Running" ) )
				AppManager.SuspendApp( appId );
			else if( e.CommandName.Equals( "Resume" ) && app.AppStatus.Equals( "Suspended" ) )
				AppManager.ResumeApp( appId );
			else if( e.CommandName.Equals( "Abort" ) && ( app.AppStatus.Equals( "Running" ) || app.AppStatus.Equals( "Suspended" ) ) )
				AppManager.AbortApp( appId );
			else if( e.CommandName.Equals( "Restart" ) && ( app.AppStatus.Equals( "Normal Completion" ) || app.AppStatus.Equals( "Abnormal Completion" ) ) )
				AppManager.RestartApp( appId );
		}

		protected void ShowAlerts( object sender, System.EventArgs e )
		{
			tabStrip.SelectedIndex = 1;
		}

		protected string AgentName( Proc proc )
		{
			DedipAgentWebServiceProxy agent = DedipAgentWebServiceManager.GetDedipAgentWebService( proc.NodeId );
			return ( agent == null ) ? "" : HttpUtility.HtmlEncode( agent.AgentName );
		}

		// The output and errors of a process started on its agent, and the input request it waits on.
		protected string ProcLinks( Proc proc )
		{
			string links = "";
			// A process named FT gets no output links. Other processes get them only once they
			// have reached one of runStatuses.
			if( !proc.ProcName.Equals( "FT" ) && Array.IndexOf( runStatuses, proc.ProcStatus ) >= 0 )
				links = "<a href=\"ProcOutputRequest.aspx?nodeId=" + proc.NodeId + "&amp;procId=" + proc.ProcId + "&amp;getErrors=False\" target=\"_blank\">Output</a> "
					+ "<a href=\"ProcOutputRequest.aspx?nodeId=" + proc.NodeId + "&amp;procId=" + proc.ProcId + "&amp;getErrors=True\" target=\"_blank\">Errors</a> ";
			// The timeout is written in the invariant "F" pattern and URL-encoded, so
			// InputRequest's ParseExact can read it back.
			if( proc.InputRequest )
				links += "<a href=\"InputRequest.aspx?ownerId=" + proc.OwnerId + "&amp;appId=" + proc.AppId + "&amp;procId=" + proc.ProcId + "&amp;irTimeoutDate="
					+ HttpUtility.UrlEncode( proc.IR_TimeoutDate.ToString( "F", DateTimeFormatInfo.InvariantInfo ) ) + "\" target=\"_blank\">Input Request</a>";
			return links;
		}
	}
}
