/*
 * Renders the dependency overlay as a PNG. The stored procedure GetAppProcs yields, in its second
 * result set, one grid cell per row: rows typed FT are dependencies, and the other rows are
 * processes keyed by name. GetFTSourceDestProcName is then called once per dependency to learn its
 * source and destination process names. A two-pixel black polyline is drawn from the source's cell
 * centre through the dependency's cell to the destination's cell. A failure inside the try is
 * logged and answered with status 500 and no image.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;

namespace WebDedip_vASP
{
	/// <summary>
	/// Draws the background of the button matrix: a line from each dependency's source process
	/// through its dependency cell to its destination process.
	/// </summary>
	public class DependencyImgHandler : IHttpHandler
	{
		// must match the cellpadding of btnMatrix in ButtonMatrix.aspx
		private const int CellPadding = 10;

		public bool IsReusable
		{
			get { return false; }
		}

		public void ProcessRequest( HttpContext context )
		{
			context.Response.Cache.SetCacheability( HttpCacheability.NoCache );

			// An even row count is lowered by one: 6 becomes 5, while 7 stays 7. A missing numRows
			// converts to 0 and becomes -1, which makes the Bitmap constructor throw, and that is
			// answered with status 500.
			int numRows = Convert.ToInt16( context.Request[ "numRows" ] );
			if( numRows % 2 == 0 )
				numRows--;
			int numCols = Convert.ToInt32( ConfigurationSettings.AppSettings[ "defaultNumCols" ] );
			// Each cell is the configured button size plus CellPadding on both sides; for example,
			// BtnWidth 80 gives 80 + 2*10 = 100 pixels.
			int cellWidth = Convert.ToInt32( ConfigurationSettings.AppSettings[ "BtnWidth" ] ) + 2 * CellPadding;
			int cellHeight = Convert.ToInt32( ConfigurationSettings.AppSettings[ "BtnHeight" ] ) + 2 * CellPadding;

			Hashtable procCells = new Hashtable();	// proc name -> cell
			ArrayList deps = new ArrayList();		// { dep id, cell }

			try
			{
				using( SqlConnection dbCon = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) )
				{
					using( SqlCommand cmd = new SqlCommand( "GetAppProcs", dbCon ) )
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.Add( "@app_Id", SqlDbType.Int ).Value = Convert.ToInt32( context.Request[ "appId" ] );

						dbCon.Open();
						// The reader is closed before the per-dependency commands run, because the
						// same connection cannot execute another command while a reader is open on
						// it.
						SqlDataReader rdr = cmd.ExecuteReader();
						// The first result set is skipped unread; only the second one supplies the
						// id, type, row and column read below.
						rdr.NextResult();
						while( rdr.Read() )
						{
							// Column 3 gives X (the grid column) and column 2 gives Y (the grid
							// row); a later row with the same process name overwrites the earlier
							// cell.
							Point cell = new Point( Convert.ToInt32( rdr.GetSqlValue( 3 ).ToString() ), Convert.ToInt32( rdr.GetSqlValue( 2 ).ToString() ) );
							if( rdr.GetString( 1 ).Equals( "FT" ) )
								deps.Add( new object[] { rdr.GetInt32( 0 ), cell } );
							else
								procCells[ rdr.GetString( 1 ) ] = cell;
						}
						rdr.Close();
					}

					using( Bitmap bmp = new Bitmap( numCols * cellWidth, numRows * cellHeight ) )
					{
						using( Graphics g = Graphics.FromImage( bmp ) )
						using( Pen pen = new Pen( Color.Black, 2 ) )
						{
							foreach( object[] dep in deps )
							{
								using( SqlCommand cmd = new SqlCommand( "GetFTSourceDestProcName", dbCon ) )
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.Parameters.Add( "@depId", SqlDbType.Int ).Value = (int) dep[ 0 ];
									cmd.Parameters.Add( "@sourceProcName", SqlDbType.NVarChar, 13 ).Direction = ParameterDirection.Output;
									cmd.Parameters.Add( "@destProcName", SqlDbType.NVarChar, 13 ).Direction = ParameterDirection.Output;
									cmd.Parameters.Add( "@destProcId", SqlDbType.Int ).Direction = ParameterDirection.Output;
									cmd.ExecuteNonQuery();

									object sourceCell = procCells[ cmd.Parameters[ "@sourceProcName" ].Value.ToString() ];
									object destCell = procCells[ cmd.Parameters[ "@destProcName" ].Value.ToString() ];
									// A dependency whose source or destination name has no cell in
									// this grid is skipped entirely rather than partly drawn.
									if( sourceCell == null || destCell == null )
										continue;

									g.DrawLines( pen, new Point[] {
										CellCenter( (Point) sourceCell, cellWidth, cellHeight ),
										CellCenter( (Point) dep[ 1 ], cellWidth, cellHeight ),
										CellCenter( (Point) destCell, cellWidth, cellHeight ) } );
								}
							}
						}

						MemoryStream png = new MemoryStream();
						bmp.Save( png, ImageFormat.Png );
						context.Response.ContentType = "image/png";
						context.Response.BinaryWrite( png.ToArray() );
					}
				}
			}
			catch( Exception ex )
			{
				using( log4net.NDC.Push( "" ) )
				{
					Global.Logger.Error( "Error drawing the dependencies of application " + context.Request[ "appId" ] + ".", ex );
				}
				context.Response.StatusCode = 500;
			}
		}

		/// <summary>
		/// Maps a grid cell to its pixel centre; for example, cell (2, 1) with 100x60 cells gives
		/// (250, 90).
		/// </summary>
		private static Point CellCenter( Point cell, int cellWidth, int cellHeight )
		{
			return new Point( cell.X * cellWidth + cellWidth / 2, cell.Y * cellHeight + cellHeight / 2 );
		}
	}
}
