/*
 * Builds the XML string that the tree view binds to on the page's first request: either a list of
 * users or the applications of one owner. Page_Load picks the builder by whether the ownerId query
 * value is empty. Each builder calls a stored procedure, wraps every reader row in a TREENODE
 * element under one bold root node, and returns the whole document. Both rely on Session["userId"]
 * holding a boxed int, which is used to place the current user and to choose between edit and view
 * links.
 */
namespace WebDedip_vASP {
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.SqlClient;
	using System.Text;
	using System.Configuration;
	using Microsoft.Web.UI.WebControls;

	public class DedipTreeView : System.Web.UI.Page {

	protected Microsoft.Web.UI.WebControls.TreeView treeView;
	
	private void Page_Load(object sender, System.EventArgs e) {
		Response.Cache.SetCacheability( HttpCacheability.NoCache ); // Prevent caching for this page
			
		// Fill treeview directly only if no i/p controls have been touched ( anticipating a post back )
		if( !IsPostBack ) {
	
			// there 2 types of treeNodeSrc, ".." & an XML string 
			if( !Request["ownerId"].Equals("") ) // pass the user to populate the apps
				treeView.TreeNodeSrc = GetUserApps( Convert.ToInt32( Request["ownerId"] ) );
			else
				treeView.TreeNodeSrc = GetDedipUsers();
		
			treeView.DataBind();
		}
	}

	private string GetDedipUsers() {
			
		StringBuilder user_xml = new StringBuilder();
		
		// Insert at position 0 into an empty builder has the same effect as Append; the TREENODES
		// element and root node opened here are closed after the reader loop.
		user_xml.Insert( 0, @"<?xml version=""1.0"" encoding=""utf-8"" ?>" + Environment.NewLine + @"<TREENODES>" + Environment.NewLine );
		user_xml.Append( @"<TREENODE TEXT=""Dedip Users"" NODEDATA=""-1"" DefaultStyle=""font-weight: bold;"">" + Environment.NewLine );
		// The current user comes first, in its own colour, ahead of the database rows; Escape
		// keeps quotes or angle brackets in the name from breaking the TEXT attribute.
		user_xml.Append( @"<TREENODE TEXT=""" + System.Security.SecurityElement.Escape( Session[ "userName" ].ToString() ) + @""" NODEDATA=""" + Session[ "userId" ].ToString() + @""" DefaultStyle=""color:CornflowerBlue;font-weight: bold;"" />" + Environment.NewLine );
		
		SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] );
		try{
			SqlCommand cmd = new SqlCommand("GetDedipUsers", conn);
			try{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add( "@userId", SqlDbType.Int).Value = ( int ) Session[ "userId" ];
	
				conn.Open();
				
				// CloseConnection closes the connection when the reader closes, and the finally
				// blocks still dispose the command and connection if reading throws.
				SqlDataReader reader = cmd.ExecuteReader( CommandBehavior.CloseConnection | CommandBehavior.SingleResult );
				while( reader.Read() )
					user_xml.Append( @"<TREENODE TEXT=""" + System.Security.SecurityElement.Escape( reader.GetString( 0 ) ) + @""" NODEDATA=""" + reader.GetInt32( 1 ) + @""" />" + Environment.NewLine );
				reader.Close();
			}
			finally{
				cmd.Dispose();
			}
		}
		finally{
			conn.Dispose();
		}
		
		user_xml.Append( "</TREENODE>" + Environment.NewLine );
		user_xml.Append( "</TREENODES>" + Environment.NewLine );
		
		return user_xml.ToString();
	}
		
	private string GetUserApps( int ownerId ) {
		
		string navigateUrl;
		
		StringBuilder app_xml = new StringBuilder();
		
		app_xml.Insert( 0, @"<?xml version=""1.0"" encoding=""utf-8"" ?>" + Environment.NewLine + @"<TREENODES>" + Environment.NewLine );
		app_xml.Append( @"<TREENODE TEXT=""User Apps"" NODEDATA=""-1"" DefaultStyle=""font-weight: bold;"">" + Environment.NewLine );
		
		SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] );
		try {
			SqlCommand cmd = new SqlCommand( "GetUserApps", conn);
			try {
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add( "@ownerId", SqlDbType.Int ).Value = ownerId;
				// The flag is true only when listing another user's apps: a session userId of 5
				// with ownerId 7 sends true, and ownerId 5 sends false.
				cmd.Parameters.Add( "@onlySamdApps", SqlDbType.Bit ).Value = ( ( int ) Session[ "userId" ] == ownerId ) ? false : true;
				
				conn.Open();

				SqlDataReader reader = cmd.ExecuteReader( CommandBehavior.CloseConnection | CommandBehavior.SingleResult );
				while( reader.Read() ) {
					navigateUrl = "javascript: dedipAppPopUp('" + ( ( ownerId == ( int ) Session[ "userId" ] ) ? "edit" : "view" ) + "','" +
						ownerId + "','" + reader.GetInt32( 1 ) + "','" + HttpUtility.JavaScriptStringEncode( reader.GetString( 0 ) ) + "','" +
						reader.GetBoolean( 2 ) + "','" + reader.GetValue( 3 ).ToString() + "');";

					// App nodes carry NODEDATA -1, like the root, so only NAVIGATEURL tells them
					// apart.
					app_xml.Append( @"<TREENODE TEXT=""" + System.Security.SecurityElement.Escape( reader.GetString( 0 ) ) + @""" NAVIGATEURL=""" + System.Security.SecurityElement.Escape( navigateUrl ) + @""" ImageUrl=""images/app1.gif"" SelectedImageUrl=""images/app1.gif"" NODEDATA=""-1"" />" + Environment.NewLine );
				}
				reader.Close();
			} finally {
				cmd.Dispose();
			}
		} finally {
			conn.Dispose();
		}

		app_xml.Append( "</TREENODE>" + Environment.NewLine );
		app_xml.Append( "</TREENODES>" + Environment.NewLine );

		return app_xml.ToString();
	}

	#region Web Form Designer generated code
	override protected void OnInit(EventArgs e) {
		//
		// CODEGEN: This call is required by the ASP.NET Web Form Designer.
		//
		InitializeComponent();
		base.OnInit(e);
	}
		
	/// <summary>
	///		Required method for Designer support - do not modify
	///		the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {    
		this.Load += new System.EventHandler(this.Page_Load);
	}
	#endregion
}
}
