/*
 * Edits the list of intermediate files that one dependency, depId, sends to the destination
 * process destProcId. The list is loaded once through the GetDepFiles stored procedure into a
 * DataSet kept in ViewState. Each later postback takes that DataSet, applies an add, update or
 * delete through a SqlDataAdapter wired to a stored procedure, then accepts the change or rolls it
 * back, rebinds the grid and stores the DataSet again. Outside edit mode every input is disabled,
 * a separate button deletes the whole dependency, and errors are logged and shown in the result
 * element.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using log4net;

namespace WebDedip_vASP
{
	public class IntermediateFiles : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.TextBox fileNameTxt;
		protected System.Web.UI.WebControls.TextBox fileSizeTxt;
		protected System.Web.UI.HtmlControls.HtmlInputButton closeBtn;
		protected System.Web.UI.WebControls.Button delBtn;
		protected System.Web.UI.WebControls.Button addBtn;
		protected System.Web.UI.WebControls.DataGrid filesDataGrid;	
		protected HtmlGenericControl result;

		/// <summary>
		/// Runs after the postback event handlers and their DataBind, so the edit row it reaches is
		/// the current one; its editor is the first control of the third cell.
		/// </summary>
		private void Page_PreRender( Object sender, EventArgs e )
		{
			// prevent user from editing the filename of an existing intermediate file:
			if ( filesDataGrid.EditItemIndex != -1 )
				((WebControl) ((TableCell) filesDataGrid.Items[ filesDataGrid.EditItemIndex ].Cells[ 2 ]).Controls[ 0 ]).Enabled = false; 
		}

		private void Page_Load(object sender, System.EventArgs e)
		{			
			// never cache the resulting page..
			Response.Cache.SetCacheability( HttpCacheability.NoCache ); 

			if ( !Page.IsPostBack )
			{
				// The mode parameter must be present; any value other than edit leaves every
				// editing control disabled, so the page only shows the list.
				if ( Request[ "mode" ].Equals( "edit" ) )
				{		
					delBtn.Attributes.Add( "onclick", "return confirm( 'Are you sure you want to delete this dependency?' );" );
					// When newDep is true, the dialog's return value is set to true on first load,
					// as DelDep does after a successful delete.
					if ( Convert.ToBoolean( Request[ "newDep" ] ) )
						Response.Write( "<script>top.returnValue=\"true\";</script>" ); 
				}
				else
				{
					// this must be a new association, cannot delete nor add intermediate file dependencies until after it has been properly addded "cascaded upon":
					delBtn.Enabled = false;
					addBtn.Enabled = false;
					fileNameTxt.Enabled = false;
					fileSizeTxt.Enabled = false;
					filesDataGrid.Enabled = false;
				}

				// Stored as integers so every postback handler can cast them directly when filling
				// stored procedure parameters.
				ViewState[ "depId" ] = Convert.ToInt32( Request[ "depId" ] );
				ViewState[ "destProcId" ] = Convert.ToInt32( Request[ "destProcId" ] );

				BindDataGrid();
			}
			else
				filesDataGrid.DataSource = (DataSet) ViewState[ "filesDataSet" ];
		}

		/// <summary>
		/// Fill opens and closes the connection itself. The Id primary key lets Rows.Find locate a
		/// row from the grid's DataKeys, and the unique File_Name column makes adding a second row
		/// with an existing name throw in AddFile before any database call.
		/// </summary>
		private void BindDataGrid()
		{
			DataSet filesDataSet = new DataSet();

			SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] );
			SqlCommand cmd = new SqlCommand( "GetDepFiles", conn );
			
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add( "@proc_Id", SqlDbType.Int ).Value = (int) ViewState[ "depId" ];
			
			SqlDataAdapter filesDataAdapter = new SqlDataAdapter();
			filesDataAdapter.SelectCommand = cmd;
			
			filesDataAdapter.Fill( filesDataSet, "IntermediateFiles" );
			DataColumn[] pk = new DataColumn[ 1 ];
			pk[ 0 ] = filesDataSet.Tables[ 0 ].Columns[ "Id" ];
			filesDataSet.Tables[ 0 ].PrimaryKey = pk;

			filesDataSet.Tables[ 0 ].Columns[ "File_Name" ].Unique = true;
		
			ViewState[ "filesDataSet" ] = filesDataSet;
			filesDataGrid.DataSource = filesDataSet;
			filesDataGrid.DataMember = "IntermediateFiles";
			filesDataGrid.DataBind();
		}

		/// <summary>
		/// Deletes the whole dependency through DelProc with fileTransfer set; on success the
		/// dialog returns true and closes, and on failure the message stays on the page. Close on a
		/// connection that never opened does nothing, so the catch can call it whichever step
		/// failed.
		/// </summary>
		protected void DelDep( Object source, EventArgs e )
		{
			// clear html counter in event that last delete when okay:
			result.InnerHtml = "";

			SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] );
			SqlCommand cmd = new SqlCommand( "DelProc", conn );			             
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.Add( "@procId", SqlDbType.Int ).Value = (int) ViewState[ "depId" ];
			cmd.Parameters.Add( "@fileTransfer", SqlDbType.Bit ).Value = true;
			
			try
			{
				conn.Open();
				cmd.ExecuteNonQuery();
				conn.Close();
				
				Response.Write( "<script>top.returnValue=\"true\";</script>" ); 
				Response.Write( "<script>alert( 'This dependency has been successfully deleted.' );</script>" );
				Response.Write( "<script>window.close();</script>" );
			}
			catch ( Exception err )
			{
				using ( NDC.Push( "" ) )
				{
					Global.Logger.Error( "Dependency could not be deleted.", err );
				}

				conn.Close();
				result.InnerHtml = "Dependency could not be deleted: " + err.Message;
			}
		}

		protected void AddFile( Object source, EventArgs e )
		{			
			// clear html counter in event previous attempt had been incorrect:
			result.InnerHtml = "";

			DataSet filesDataSet = (DataSet) ViewState[ "filesDataSet" ];
			
			try
			{
				// validate file name field:
				if ( fileNameTxt.Text.Equals( "" ) )
					throw new Exception( "The name of an intermediate file cannot be left blank.");

				// validate file size definition:
				if ( fileSizeTxt.Text.Equals( "" ) || Convert.ToInt16( fileSizeTxt.Text ) < 0 )
					throw new Exception( "The size of an intermediate file must be at least 0 KB.");					
					
				// Convert.ToInt16 in the checks above throws for text that is not a number or lies
				// outside -32768 to 32767, for example 40000, and that message is shown like the
				// checks' own.
				DataRow filesRow;
				using ( SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) )
				{
					using ( SqlCommand cmd = new SqlCommand( "InsertDepFile", conn ) )
					{
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.Parameters.Add( "@dep_Id", SqlDbType.Int ).Value = (int) ViewState[ "depId" ];
						cmd.Parameters.Add( "@destProc_Id", SqlDbType.Int ).Value = (int) ViewState[ "destProcId" ];

						// The name and size parameters take their values from the row's columns,
						// and the output @insertedFileId is mapped to Id, so Update writes the
						// returned id back into the row.
						cmd.Parameters.Add( "@file_Name", SqlDbType.NVarChar, 50, "File_Name" );
						cmd.Parameters.Add( "@fileSize", SqlDbType.SmallInt, 0, "FileSize" );
						cmd.Parameters.Add( "@insertedFileId", SqlDbType.Int ).Direction = ParameterDirection.Output;
						cmd.Parameters[ "@insertedFileId" ].SourceColumn = "Id";

						SqlDataAdapter filesDataAdapter = new SqlDataAdapter();
						filesDataAdapter.InsertCommand = cmd;

						filesRow = filesDataSet.Tables[ 0 ].NewRow();
						// -1 is a marker: if the procedure hands back -1 the row keeps it, and the
						// check below reads that as the file already being sent to this
						// destination.
						filesRow[ "Id" ] = -1;
						filesRow[ "File_Name" ] = fileNameTxt.Text;
						filesRow[ "FileSize" ] = Convert.ToInt16( fileSizeTxt.Text );
						// Adding the row checks the unique File_Name constraint; a name already in
						// the table throws here and the catch rolls the table back.
						filesDataSet.Tables[ 0 ].Rows.Add( filesRow );
						// Update opens and closes the connection itself and accepts the row on
						// success.
						filesDataAdapter.Update( filesDataSet, "IntermediateFiles" );
					}
				}

				// did we add a new row or not?
				if ( (int) filesRow[ "Id" ] != -1 )
				{
					// clear out input fields in case user wants to add another file as an intermediate file:
					fileNameTxt.Text = "";
					fileSizeTxt.Text = "";				
				}
				else
				{
					// remove bogus row from dataset:
					filesRow.Delete();

					// Update had already accepted the row, so the Delete above marks it deleted
					// and the AcceptChanges below drops it from the table without another database
					// call. Both names come from user input or the query string and are
					// HTML-encoded.
					result.InnerHtml = "You have already specified that another process is transferring intermediate file <b>" + HttpUtility.HtmlEncode( fileNameTxt.Text ) + "</b> to process <b>" + HttpUtility.HtmlEncode( Request[ "destProcName" ] ) + "</b>.";
				}

				// accept changes to dataset:
				filesDataSet.Tables[ 0 ].AcceptChanges();
			}
			catch ( Exception ex )
			{
				using ( NDC.Push( "" ) )
				{
					Global.Logger.Error( "Intermediate file could not be added.", ex );
				}

				// must roll back additions in case exception is thrown (dependency constraint, etc.):
				filesDataSet.Tables[ 0 ].RejectChanges();

				// The RejectChanges above drops any row added in this attempt, so the DataSet
				// saved afterwards holds only rows that were actually stored.
				result.InnerHtml = "Intermediate file could not be added: " + ex.Message;
			}		
		
			// must rebind grid:
			filesDataGrid.DataBind();
			ViewState[ "filesDataSet" ] = filesDataSet;
		}

		/// <summary>
		/// Puts the clicked row into edit mode and saves its current name and size in ViewState;
		/// DoItemUpdate restores them when the procedure reports an incomplete update. FileSize is
		/// read as a short, matching its smallint parameter.
		/// </summary>
		protected void DoItemEdit( Object objSource, DataGridCommandEventArgs e )
		{
			filesDataGrid.EditItemIndex = e.Item.ItemIndex;

			// save original values of file:
			DataRow filesRow = ((DataSet) ViewState[ "filesDataSet" ]).Tables[ 0 ].Rows.Find( filesDataGrid.DataKeys[ e.Item.ItemIndex ] );
			ViewState[ "originalFileName" ] = (string) filesRow[ "File_Name" ];
			ViewState[ "originalFileSize" ] = (short) filesRow[ "FileSize" ];

			filesDataGrid.DataBind();			
		}

		protected void DoItemDelete( Object objSource, DataGridCommandEventArgs e )
		{
			// clear html counter in event that last delete when okay:
			result.InnerHtml = "";

			DataSet filesDataSet = (DataSet) ViewState[ "filesDataSet" ];
			
			SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] );				
			SqlCommand cmd = new SqlCommand( "DelDepFile", conn );
			cmd.CommandType = CommandType.StoredProcedure;
			// The @id value comes from the row's Id column; for a deleted row the adapter takes it
			// from the row's original values.
			cmd.Parameters.Add( "@id", SqlDbType.Int, 0, "Id" );

			SqlDataAdapter filesDataAdapter = new SqlDataAdapter();
			filesDataAdapter.DeleteCommand = cmd;

			try
			{
				DataRow filesRow = filesDataSet.Tables[ 0 ].Rows.Find( filesDataGrid.DataKeys[ e.Item.ItemIndex ] );
				// Delete only marks the row: Update then sends it to DelDepFile and AcceptChanges
				// removes it, while on failure RejectChanges brings it back.
				filesRow.Delete();
				filesDataAdapter.Update( filesDataSet, "IntermediateFiles" );
				filesDataSet.Tables[ 0 ].AcceptChanges();
			}
			catch ( Exception ex )
			{
				using ( NDC.Push( "" ) )
				{
					Global.Logger.Error( "Intermediate file could not be deleted.", ex );
				}

				filesDataSet.Tables[ 0 ].RejectChanges();

				result.InnerHtml = "Intermediate file could not be deleted: " + ex.Message;
			}

			// Edit mode is left whether or not the delete succeeded.
			filesDataGrid.EditItemIndex = -1;
			filesDataGrid.DataBind();
			ViewState[ "filesDataSet" ] = filesDataSet;
		}

		protected void DoItemUpdate( Object objSource, DataGridCommandEventArgs e )
		{
			// clear html counter in event that last update when okay:
			result.InnerHtml = "";

			DataSet filesDataSet = (DataSet) ViewState[ "filesDataSet" ];

			// The edit row's text boxes are found by the IDs fileName and fileSize, and the same
			// blank and range checks as AddFile apply.
			TextBox name = (TextBox) e.Item.FindControl( "fileName" );
			TextBox size = (TextBox) e.Item.FindControl( "fileSize" );

			try
			{
				// validate file name field:
				if ( name.Text.Equals( "" ) )
					throw new Exception( "The name of an intermediate file cannot be left blank.");

				// validate file size definition:
				if ( size.Text.Equals( "" ) || Convert.ToInt16( size.Text ) < 0 )
					throw new Exception( "The size of an intermediate file must be at least 0 KB.");
								
				SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] );				
				SqlCommand cmd = new SqlCommand( "UpdateDepFile", conn );
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.Parameters.Add( "@id", SqlDbType.Int, 0, "Id" );
				cmd.Parameters.Add( "@destProc_Id", SqlDbType.Int ).Value = (int) ViewState[ "destProcId" ];

				cmd.Parameters.Add( "@file_Name", SqlDbType.NVarChar, 50, "File_Name" );
				cmd.Parameters.Add( "@fileSize", SqlDbType.SmallInt, 0, "FileSize" );
				// This output is not mapped to any column; its value is read from the command
				// after Update returns.
				cmd.Parameters.Add( "@updatedDepFileCompletely", SqlDbType.Bit ).Direction = ParameterDirection.Output;

				SqlDataAdapter filesDataAdapter = new SqlDataAdapter();
				filesDataAdapter.UpdateCommand = cmd;

				// get row for update:
				DataRow filesRow = filesDataSet.Tables[ 0 ].Rows.Find( filesDataGrid.DataKeys[ e.Item.ItemIndex ] );
				filesRow[ "File_Name" ] = name.Text;
				filesRow[ "FileSize" ] = Convert.ToInt16( size.Text );				
				// Update sends the modified row to UpdateDepFile and accepts it on success.
				filesDataAdapter.Update( filesDataSet, "IntermediateFiles" );

				// flag is used to determine whether file was updated 100% or not:
				bool updatedDepFileCompletely = (bool) cmd.Parameters[ "@updatedDepFileCompletely" ].Value;
				              			
				// On true the grid leaves edit mode. On false the name and size are set back to
				// the values saved in DoItemEdit and kept by the AcceptChanges below, so the row
				// shows its old values and stays in edit mode without a further database call.
				if ( updatedDepFileCompletely )
					filesDataGrid.EditItemIndex = -1;
				else
				{
					// restore original filename/size values to bogus row:
					filesRow[ "File_Name" ] = (string) ViewState[ "originalFileName" ];
					filesRow[ "FileSize" ] = (short) ViewState[ "originalFileSize" ];
					
					result.InnerHtml = "You have already specified that another process is transferring intermediate file <b>" + HttpUtility.HtmlEncode( name.Text ) + "</b> to process <b>" + HttpUtility.HtmlEncode( Request[ "destProcName" ] ) + "</b>.";
				}

				// accept changes to dataset:
				filesDataSet.Tables[ 0 ].AcceptChanges();
			}
			catch ( Exception ex )
			{
				using ( NDC.Push( "" ) )
				{
					Global.Logger.Error( "Intermediate File information could not be updated.", ex );
				}

				// restore DataTable to its original state:
				filesDataSet.Tables[ 0 ].RejectChanges();

				// If a check or Update threw, the RejectChanges above returns the row to its last
				// accepted values.
				result.InnerHtml = "File information could not be updated: " + ex.Message;
			}

			// must rebind grid:
			filesDataGrid.DataBind();
			ViewState[ "filesDataSet" ] = filesDataSet;
		}

		/// <summary>
		/// Leaves edit mode without touching the DataSet or the database.
		/// </summary>
		protected void DoItemCancel( Object objSource, DataGridCommandEventArgs e )
		{
			// clear html counter in event previous attempt had been incorrect:
			result.InnerHtml = "";

			filesDataGrid.EditItemIndex = -1;
			filesDataGrid.DataBind();			
		}

		/// <summary>
		/// Called for each grid item; only ordinary and alternating data rows get the confirmation,
		/// so header, footer and the row in edit mode do not, and answering No to the confirm
		/// cancels the postback.
		/// </summary>
		protected void AddDeleteConfirmation( Object objSource, DataGridItemEventArgs e )
		{
			// add onclick event to delete button
			if ( e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem )
			{
				WebControl deleteButton = (WebControl) ( (TableCell) e.Item.Cells[ 2 ] ).Controls[ 0 ];
				deleteButton.Attributes.Add( "onclick", "return confirm( 'Are you sure you want to delete this intermediate file?' );" );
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
			this.PreRender += new System.EventHandler( this.Page_PreRender );
		}
		#endregion
	}
}
