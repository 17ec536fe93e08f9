/*
 * Builds the grid of buttons through which an application's processes, and the dependencies
 * between them, are laid out and opened for editing. On the first request Page_Load forces the row
 * count to be odd and calls LoadBtnMatrix, which reads the app's processes from the database and
 * fills the btnMatrix table cell by cell. When the first result set is empty, CreateBtnMatrix
 * fills a blank grid instead. Even rows hold process buttons and odd rows hold dependency buttons,
 * and each clickable button calls a client-side pop-up function with its values escaped by
 * JsEncode. Only a grid loaded from saved processes gets the dependency image as the table
 * background.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace WebDedip_vASP
{
	public class ButtonMatrix : System.Web.UI.Page
	{
		/// <summary>
		/// Server-side table that both grid builders append to, one HtmlTableRow per grid row.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlTable btnMatrix;
		/// <summary>
		/// Grid height, taken from the numRows query value and forced odd in Page_Load; it is set
		/// only on the first request, so it stays 0 on postbacks.
		/// </summary>
		private int numRows;

		/// <summary>
		/// Rebuilds this page's address from its five query values, each URL-encoded so that
		/// characters such as &amp; or spaces in an app name cannot split the query string.
		/// </summary>
		protected string Url 
		{
			get 
			{
				return "ButtonMatrix.aspx?mode=" +HttpUtility.UrlEncode( Request[ "mode" ] ) +
					"&ownerId=" +HttpUtility.UrlEncode( Request[ "ownerId" ] ) +
					"&appId=" +HttpUtility.UrlEncode( Request[ "appId" ] ) +
					"&appName=" +HttpUtility.UrlEncode( Request[ "appName" ] ) +
					"&numRows=" +HttpUtility.UrlEncode( Request[ "numRows" ] );
			}
		}

		/// <summary>
		/// Escapes a value for a single-quoted JavaScript string inside an onclick attribute.
		/// Quotes, backslashes and line breaks get backslash escapes, and &lt;, &gt; and &amp;
		/// become hex escapes so the value cannot end the attribute or script. For example, O'Neil
		/// becomes O\'Neil, and null becomes an empty string.
		/// </summary>
		private static string JsEncode( string value )
		{
			if( value == null )
				return "";
			System.Text.StringBuilder sb = new System.Text.StringBuilder( value.Length );
			foreach( char c in value )
			{
				switch( c )
				{
					case '\\': sb.Append( "\\\\" ); break;
					case '\'': sb.Append( "\\'" ); break;
					case '"': sb.Append( "\\\"" ); break;
					case '\r': sb.Append( "\\r" ); break;
					case '\n': sb.Append( "\\n" ); break;
					case '<': sb.Append( "\\x3c" ); break;
					case '>': sb.Append( "\\x3e" ); break;
					case '&': sb.Append( "\\x26" ); break;
					default: sb.Append( c ); break;
				}
			}
			return sb.ToString();
		}

		private void Page_Load( object sender, System.EventArgs e )
		{
			// Disables caching so the grid always reflects the current database state.
			Response.Cache.SetCacheability( HttpCacheability.NoCache );

			// The grid is built only on the first request; on a postback the dynamically added
			// rows are not recreated.
			if( !Page.IsPostBack ) 
			{
				numRows = Convert.ToInt16( Request[ "numRows" ] );
				// An odd count keeps process rows at both the top and bottom edges: 6 becomes 5,
				// giving process rows 0, 2 and 4 and dependency rows 1 and 3.
				if( numRows % 2 == 0 )
					numRows--;
                // The background is set only when LoadBtnMatrix built the grid from saved
                // processes. It passes on the numRows value as requested, not the adjusted one.
                if (LoadBtnMatrix())
                    btnMatrix.Attributes.Add("background", "DependencyImgHandler.ashx?appId=" + HttpUtility.UrlEncode(Request["appId"]) + "&numRows=" + HttpUtility.UrlEncode(Request["numRows"]));
			}
		}
		/// <summary>
		/// Fills a grid with no saved processes. Even rows get enabled Process buttons that open
		/// the create pop-up at their row and column, and odd rows get disabled Dependency buttons.
		/// The column count comes from the defaultNumCols setting.
		/// </summary>
		private void CreateBtnMatrix()
		{
			int numCols = Convert.ToInt32( ConfigurationSettings.AppSettings[ "defaultNumCols" ] );

			for( int i = 0; i < numRows; i++ )
			{
				HtmlTableRow row = new HtmlTableRow();
				row.ID = i.ToString();
				for( int j = 0; j < numCols; j++ )
				{
					HtmlTableCell cell = new HtmlTableCell();
					cell.Align = "Center";
					cell.VAlign = "Middle";

					HtmlInputButton	btn = new HtmlInputButton();
					btn.Style.Add( "Font-Name", "Arial" );
					btn.Style.Add( "Font-Size", "11px" );
					btn.Style.Add( "Width", ConfigurationSettings.AppSettings[ "BtnWidth" ] +"px" );
					btn.Style.Add( "Height", ConfigurationSettings.AppSettings[ "BtnHeight" ] +"px" );
					// IDs are column then row, e.g. "3 2" for row 2, column 3.
					btn.ID = j.ToString() +" " +i.ToString();

					if( i % 2 == 0 )
					{
						btn.Value = "Process " +i.ToString() +"," +j.ToString();
						btn.Attributes.Add( "onclick", "dedipProcPopUp('create','" +
							JsEncode( Request[ "ownerId" ] ) +"','" +
							JsEncode( Request[ "appId" ] ) +"','','','" +
							JsEncode( Request[ "appName" ] ) +"','" +
							i +"','" +
							j +"');" );
					}
					else
					{
						btn.Value = "Dependency " +i.ToString() +"," +j.ToString();
						btn.Disabled = true;
					}

					cell.Controls.Add( btn );
					row.Cells.Add( cell );
				}
				btnMatrix.Rows.Add( row );
			}
		}
		/// <summary>
		/// Returns true when the grid was built from the app's saved processes, and false after
		/// falling back to CreateBtnMatrix.
		/// </summary>
		private bool LoadBtnMatrix()
		{
			int numCols = Convert.ToInt32( ConfigurationSettings.AppSettings[ "defaultNumCols" ] );
			int rowIter = 0;
			int colIter = 0;
			int processRow = -1;
			int processCol = -1;
            bool isBegin = false;
            bool loadedSchedule = false;
			int procId = -1;
			string procName = "";
            // Collects the first column of the first result set. Odd rows compare these values
            // against neighbouring row numbers, as strings, to decide whether a dependency can be
            // added.
            ArrayList depProcNames = new ArrayList();

			using( SqlConnection dbCon = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) )
			using( SqlCommand cmd = new SqlCommand( "GetAppProcs", dbCon ) )
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add( "@app_Id", SqlDbType.Int ).Value = Convert.ToInt32( Request[ "appId" ] );

				dbCon.Open();
				// With CloseConnection, closing the reader also closes dbCon.
				SqlDataReader rdr = cmd.ExecuteReader( CommandBehavior.CloseConnection );

				// HasRows checks the first result set only; when that set is empty,
				// CreateBtnMatrix builds a blank grid instead.
				if( rdr.HasRows )
				{
					while( rdr.Read() )
						depProcNames.Add( rdr.GetSqlValue(0).ToString() );

					rdr.NextResult();

					// The second result set lists processes with the columns id, name, row, column
					// and begin flag. Only one process is held at a time, and the reader moves on
					// only when the grid loop reaches the current process's cell. Rows must
					// therefore arrive in the loop's order, row by row and column by column within
					// a row, or later processes are never placed.
					if( rdr.Read() )
					{
						processRow = Convert.ToInt16( rdr.GetSqlValue( 2 ).ToString() );
						processCol = Convert.ToInt16( rdr.GetSqlValue( 3 ).ToString() );
                        procId = rdr.GetInt32(0);
                        procName = rdr.GetString(1);
                        // For a process named FT, column 4 is not read and isBegin keeps its
                        // previous value.
                        if (!procName.Equals("FT"))
                            isBegin = rdr.GetBoolean(4);
					}

					for( ; rowIter < numRows; rowIter++ )
					{
						HtmlTableRow	row = new HtmlTableRow();
						row.ID = rowIter.ToString();
						colIter = 0;
						for( ; colIter < numCols; colIter++ )
						{
							HtmlTableCell	cell = new HtmlTableCell();
							cell.Align = "Center";
							cell.VAlign = "Middle";

							HtmlInputButton	btn = new HtmlInputButton();
							btn.ID = colIter.ToString() +" " +rowIter.ToString();

							btn.Style.Add( "Font-Name", "Arial" );
							btn.Style.Add( "Font-Size", "11px" );
							btn.Style.Add( "Width", ConfigurationSettings.AppSettings[ "BtnWidth" ] +"px" );
							btn.Style.Add( "Height", ConfigurationSettings.AppSettings[ "BtnHeight" ] +"px" );
							// After the last process is read, processRow and processCol keep its
							// position, which the loop has already passed, so no further cell
							// matches.
							if( rowIter == processRow && colIter == processCol )
							{
                                // Process is Loaded from database
								btn.Value = procName;

                                btn.Style.Add( "Font-Weight", "Bold" );

                                // A loaded process on a process row reopens its own pop-up with
                                // its id and name; on a dependency row it opens the dependency
                                // pop-up for that id.
                                if (rowIter % 2 == 0)
                                {
                                    // Begin processes are shaded sky blue.
                                    if (isBegin)
                                        btn.Style.Add("background-color", "SkyBlue");

								btn.Attributes.Add( "onclick", "dedipProcPopUp('" +
									JsEncode( Request[ "mode" ] ) +"','" +JsEncode( Request[ "ownerId" ] ) +"','" +
									JsEncode( Request[ "appId" ] ) +"','" +procId +"','" +JsEncode( procName ) +"','" +
									JsEncode( Request[ "appName" ] ) +"','" +
									rowIter +"','" +
									colIter +"');" );
                                }
                                else
                                {          
                                    btn.Attributes.Add("onclick", "depPopUp('" +
                                        procId + "','" + JsEncode(Request["mode"]) + "','','','');");
                                }

								// move to the next process, if present
								if( rdr.Read() )
								{
									processRow = Convert.ToInt16( rdr.GetSqlValue( 2 ).ToString() );
									processCol = Convert.ToInt16( rdr.GetSqlValue( 3 ).ToString() );
                                    procId = rdr.GetInt32(0);
                                    procName = rdr.GetString(1);
                                    if (!procName.Equals("FT"))
                                        isBegin = rdr.GetBoolean(4);
								}
							}
							else if( rowIter % 2 == 0 ) // Create new, matching buttons
							{
								btn.Value = "Process " +rowIter.ToString() +"," +colIter.ToString();

                                // Empty process cells accept new processes only in edit mode; in
                                // any other mode they are disabled.
                                if (Request["mode"].Equals("edit"))
								    btn.Attributes.Add( "onclick", "dedipProcPopUp('create','" +
                                        JsEncode( Request[ "ownerId" ] ) +"','" +
								    	JsEncode( Request[ "appId" ] ) +"','','','" +
								    	JsEncode( Request[ "appName" ] ) +"','" +
								    	rowIter +"','" +
								    	colIter +"');" );
                                else
                                    btn.Disabled = true;
							}
                            else if( depProcNames.Contains( "" + (rowIter-1) ) && depProcNames.Contains( "" +(rowIter+1) ) )
                            {
                                // Reached only for an odd row whose rows above and below both
                                // appear in depProcNames; for example, row 3 needs "2" and "4". In
                                // edit mode the button opens the dependency pop-up with id -1 and
                                // its own position.
                                btn.Value = "Dependency " +rowIter.ToString() +"," +colIter.ToString();

                                if (Request["mode"].Equals("edit"))
                                {
                                    btn.Attributes.Add("onclick", "depPopUp('-1','" +
                                        JsEncode(Request["mode"]) + "','" + JsEncode(Request["appId"]) + "','" +
                                        rowIter + "','" + colIter + "');");
                                }
                                else
                                    btn.Disabled = true;
                            }
							else
							{
								// Dependency cells without processes recorded on both sides stay
								// disabled in every mode.
								btn.Value = "Dependency " +rowIter.ToString() +"," +colIter.ToString();
								btn.Disabled = true;
							}

							cell.Controls.Add( btn );
							row.Cells.Add( cell );
						}
						btnMatrix.Rows.Add( row );
					}
                    // Set only when the grid was built from saved processes, which tells Page_Load
                    // to add the background image.
                    loadedSchedule = true;
				}
				else
					CreateBtnMatrix(); // Application has no processes yet, so create a new button matrix

				rdr.Close();
			}

            return loadedSchedule;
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
