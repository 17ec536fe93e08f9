/*
 * Runs a dialog that creates a dependency between two processes, or, for an existing dependency,
 * looks up its process names. Either way it hands the caller a URL through top.returnValue, which
 * the first load sets to "false". For a new dependency (depId -1) the first load builds a
 * two-table DataSet of candidate source processes and their possible destinations, keeps it in
 * ViewState, and binds the source list. Each postback restores that DataSet and rebuilds the
 * destination list for the chosen source. The Continue button inserts the dependency and returns
 * the next page's URL.
 */
namespace WebDedip_vASP {
	using System;
	using System.Configuration;
	using System.Data;
	using System.Data.SqlClient;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	///	This web form creates dependencies between two processes in a dedip application.
	/// </summary>
	public class Dependency : System.Web.UI.Page {
		
		protected System.Web.UI.HtmlControls.HtmlGenericControl result;
		protected System.Web.UI.WebControls.Button continueBtn;
		protected System.Web.UI.WebControls.DropDownList destPDL;
		protected System.Web.UI.WebControls.DropDownList sourcePDL;
		/// <summary>
		/// Set either by CreateDS and FillDS on the first load or from ViewState on postback;
		/// UpdateDestProcs needs it set.
		/// </summary>
		private System.Data.DataSet ds;
		
		private void Page_Load(object sender, System.EventArgs e) {
			Response.Cache.SetCacheability( HttpCacheability.NoCache );
		
			if( !Page.IsPostBack ) {
				Response.Write( "<script>top.returnValue=\"false\";</script>" );
				
				// Request sent to create new dependency
				// depID == -1 for new dep, depID > -1 for existing dep
				if( Request[ "depId" ] == "-1" ) {
					// Kept in ViewState because postbacks do not carry these query values. Row and
					// col are stored as short so the later (short) unboxing casts succeed.
					ViewState[ "appId" ] = Convert.ToInt32( Request[ "appId" ] );
					ViewState[ "row" ] = Convert.ToInt16( Request[ "row" ] );
					ViewState[ "col" ] = Convert.ToInt16( Request[ "col" ] );
					
					CreateDS();
					if( FillDS() ) {
						// Fill sourcePDL
						sourcePDL.DataSource = ds;
						sourcePDL.DataMember = "SourceProcs";
						sourcePDL.DataTextField = "ProcName";
						sourcePDL.DataValueField = "Proc_Id";
						sourcePDL.SelectedIndex = 0;
						sourcePDL.DataBind();
						
						// Fills the destination list for the source selected just above.
						UpdateDestProcs();
					}
					else {
						Response.Write( "<script>" );
						// Example: for row 3 the message names Row 2 and Row 4. The subtraction
						// and addition promote the short to int.
						Response.Write( "alert( 'No more dependencies are possible in Row " + ( ( short ) ViewState[ "row" ] ) + " unless another process is created in Row " + ( ( short ) ViewState[ "row" ] - 1 ) + " or Row " + ( ( short ) ViewState[ "row" ] + 1 ) + ", or an existing dependency is deleted.' );" );
						Response.Write( "</script>" );
						Response.Write( "<script>window.close();</script>" );
						return;
					}
				}
				// Request sent to view existing dependency
				else {
					ForwardDepRequest();
				}
			}
			else {
				// The RelSourceDeps relation is stored with the DataSet and is what
				// UpdateDestProcs follows.
				ds = ( DataSet ) ViewState[ "ds" ];
				// The destination choice is read first because UpdateDestProcs clears the list. It
				// is restored only if the new list still holds that value; otherwise the first
				// item stays selected.
				string destProcId = destPDL.SelectedValue;
				UpdateDestProcs();
				if( destPDL.Items.FindByValue( destProcId ) != null )
					destPDL.SelectedValue = destProcId;
			}
		}

		private void UpdateDestProcs() {
			
			destPDL.Items.Clear();
			
			// Looks up the source row by the Proc_Id primary key set in CreateDS; if no row
			// matches, the GetChildRows call throws on null.
			DataRow sourceProcRow = ds.Tables[ "SourceProcs" ].Rows.Find( sourcePDL.SelectedValue );
			DataRow[] possibleDepRows = sourceProcRow.GetChildRows( "RelSourceDeps" );
			
			foreach( DataRow depRow in possibleDepRows ) 
				destPDL.Items.Add( new ListItem( ( string ) depRow[ 2 ] , depRow[ 1 ].ToString() ) );

			destPDL.SelectedIndex = 0;
		}
		
		/// <summary>
		/// Sets up a DataSet containing a table of source dependency procs, then a table listing the possible dest procs for each source proc
		/// </summary>
		private void CreateDS() {
			ds = new DataSet();
			ds.Tables.Add( new DataTable( "SourceProcs" ) );
			ds.Tables.Add( new DataTable( "PossibleDeps" ) );
			
			ds.Tables[ "SourceProcs" ].Columns.Add( new DataColumn( "Proc_Id", typeof( int) ) );
			ds.Tables[ "SourceProcs" ].Columns.Add( new DataColumn( "ProcName", typeof( string) ) );
			// The primary key is what lets UpdateDestProcs use Rows.Find.
			ds.Tables[ "SourceProcs" ].PrimaryKey = new DataColumn[] { ds.Tables[ "SourceProcs" ].Columns[ "Proc_Id" ] };
			
			ds.Tables[ "PossibleDeps" ].Columns.Add( new DataColumn( "SourceProc_Id", typeof( int) ) );
			ds.Tables[ "PossibleDeps" ].Columns.Add( new DataColumn( "DestProc_Id", typeof( int) ) );
			ds.Tables[ "PossibleDeps" ].Columns.Add( new DataColumn( "DestProcName", typeof( string) ) );
		}

		/// <summary>
		///	Fills the dataset with procs and their possible dependencies
		/// </summary>
		private bool FillDS() {

			using( SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) ) {
				using( SqlCommand cmd = new SqlCommand( "GetPossibleDeps", conn ) ) {
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add( "@appId", SqlDbType.Int ).Value = ( int ) ViewState[ "appId" ];
					// Asks for the row before the requested one, so row 3 sends 2.
					cmd.Parameters.Add( "@row", SqlDbType.SmallInt ).Value = ( ( short ) ViewState[ "row" ] - 1 );

					conn.Open();

					SqlDataReader reader = cmd.ExecuteReader();

					// HasRows reflects only the first result set; if it is empty, the method
					// returns false and nothing is stored.
					if( reader.HasRows ) {

						// fill with proc_name
						DataRow row;
						while( reader.Read() ) {
							row = ds.Tables[ "SourceProcs" ].NewRow();
							row[ "Proc_Id" ] = reader.GetInt32( 0 );
							row[ "ProcName" ] = reader.GetString( 1 );
							ds.Tables[ "SourceProcs" ].Rows.Add( row );
						}
						
						// Move to second resultset
						reader.NextResult();
						while( reader.Read() ) {
							row = ds.Tables["PossibleDeps"].NewRow();
							row[ "SourceProc_Id" ] = reader.GetInt32( 0 );
							row[ "DestProc_Id" ] = reader.GetInt32( 1 );
							row[ "DestProcName" ] = reader.GetString( 2 );
							ds.Tables[ "PossibleDeps" ].Rows.Add( row );
						}

						reader.Close();

						// The relation is added after both tables are filled. Under its default
						// constraints, every PossibleDeps row needs a matching SourceProcs row.
						ds.Relations.Add( new DataRelation( "RelSourceDeps",
							ds.Tables[ "SourceProcs" ].Columns[ "Proc_Id" ],
							ds.Tables[ "PossibleDeps" ].Columns[ "SourceProc_Id" ] ) );
						
						// Marks every row unchanged before the DataSet goes into ViewState.
						ds.AcceptChanges();
						ViewState[ "ds" ] = ds;
						return true;
					}
				}
			}

			return false;
		}

		protected void ContinueBtn_Click( object sender, System.EventArgs e ) {

			int depId = -1;

			try {
				using( SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) ) {
					using( SqlCommand cmd = new SqlCommand( "InsertFT", conn ) ) {
						cmd.CommandType = CommandType.StoredProcedure;
						// An empty SelectedValue makes Convert throw, which the catch below
						// reports.
						cmd.Parameters.Add( "@sourceProcId", SqlDbType.Int ).Value = Convert.ToInt32( sourcePDL.SelectedValue );
						cmd.Parameters.Add( "@destProcId", SqlDbType.Int ).Value = Convert.ToInt32( destPDL.SelectedValue );
						cmd.Parameters.Add( "@app_Id", SqlDbType.Int ).Value = ( int ) ViewState[ "appId" ];
						// Row and col are sent unchanged, unlike the row minus one used in FillDS.
						cmd.Parameters.Add( "@row", SqlDbType.SmallInt ).Value = ( short ) ViewState[ "row" ];
						cmd.Parameters.Add( "@col", SqlDbType.SmallInt ).Value = ( short ) ViewState[ "col" ];
						cmd.Parameters.Add( "@depId", SqlDbType.Int ).Direction = ParameterDirection.Output;

						conn.Open();
						cmd.ExecuteNonQuery();

						// get the dependency id
						depId = ( int ) cmd.Parameters[ "@depId" ].Value;
					}
				}

				// newDep=true marks a freshly inserted dependency; ForwardDepRequest builds the
				// same URL without it.
				Response.Write( "<script>top.returnValue=\"IntermediateFiles.aspx?depId=" + depId + "&sourceProcName=" + HttpUtility.UrlEncode( sourcePDL.SelectedItem.Text ) + "&destProcName=" + HttpUtility.UrlEncode( destPDL.SelectedItem.Text ) + "&destProcId=" + HttpUtility.UrlEncode( destPDL.SelectedValue ) + "&mode=" + HttpUtility.UrlEncode( Request[ "mode" ] ) + "&newDep=true\";</script>" );
				Response.Write( "<script>window.close();</script>" );
			}
			catch( Exception ex ) {
				// Pushes an empty log4net context for the Error call; disposing it pops the
				// context.
				using( log4net.NDC.Push( "" ) ) {
					Global.Logger.Error( "Error creating dependency.", ex );
				}
				result.InnerHtml = "Error creating dependency: " + ex.Message;
			}
		}

		private void ForwardDepRequest() {

			int destProcId = -1;
			string sourceProcName = "";
			string destProcName = "";

			try {	
				using( SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) ) {
					using( SqlCommand cmd = new SqlCommand( "GetFTSourceDestProcName", conn ) ) {
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.Add( "@depId", SqlDbType.Int ).Value = Convert.ToInt32( Request[ "depId" ] );
						cmd.Parameters.Add( "@sourceProcName", SqlDbType.NVarChar, 13 ).Direction = ParameterDirection.Output;
						cmd.Parameters.Add( "@destProcName", SqlDbType.NVarChar, 13 ).Direction = ParameterDirection.Output;
						cmd.Parameters.Add( "@destProcId", SqlDbType.Int ).Direction = ParameterDirection.Output;

						conn.Open();
						cmd.ExecuteNonQuery();

						// retrieve the output vars
						sourceProcName = ( string ) cmd.Parameters[ "@sourceProcName" ].Value;
						destProcName = ( string ) cmd.Parameters[ "@destProcName" ].Value;
						destProcId = ( int ) cmd.Parameters[ "@destProcId" ].Value;
					}
				}

				Response.Write( "<script>top.returnValue=\"IntermediateFiles.aspx?depId=" + HttpUtility.UrlEncode( Request[ "depId" ] ) + "&sourceProcName=" + HttpUtility.UrlEncode( sourceProcName ) + "&destProcName=" + HttpUtility.UrlEncode( destProcName ) + "&destProcId=" + destProcId + "&mode=" + HttpUtility.UrlEncode( Request[ "mode" ] ) + "\";</script>" );
				Response.Write( "<script>window.close();</script>" );
			}
			catch( Exception ex ) {
				using( log4net.NDC.Push( "" ) ) {
					Global.Logger.Error( "Error retrieving dependency information.", ex );
				}
				result.InnerHtml = "Error retrieving dependency information: " + ex.Message;
			}
		}

		#region Web Form Designer generated code

		override protected void OnInit( EventArgs e ) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit( e );
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {    
			this.Load += new System.EventHandler( this.Page_Load );
		}
		#endregion
	}
}
