/*
 * Lets a user answer a process's input request in a browser window. The request XML in the process
 * directory is schema-validated, and if it passes, a labelled text box is built for each
 * InputRequest element. Page_Load checks the timeout carried in the query string and stores the
 * timeout, ids and process directory path in ViewState; every button handler re-checks that
 * timeout before acting. Submitting writes the typed values to InputValues.xml, while aborting or
 * ignoring empties that file and records an error on the process. An invalid request can be
 * downloaded with its validation errors or replaced by an upload, and each handler that ends the
 * request deletes the request and error files and clears the process's InputRequest flag.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Xml.Schema;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using log4net;

namespace WebDedip_vASP
{
	public class InputRequest : System.Web.UI.Page
	{
		/// <summary>
		/// Collects the messages of one validation: ValidateRequestFile recreates it and
		/// ValidationHandler appends to it during the read, so it means nothing outside that call.
		/// </summary>
		StringBuilder buffer;

		protected System.Web.UI.WebControls.Button abortProcBtn;
		protected System.Web.UI.WebControls.Button ignoreIRBtn;
		protected System.Web.UI.WebControls.Button uploadIRBtn;
		protected System.Web.UI.WebControls.Button downloadIRBtn;
		protected System.Web.UI.WebControls.Button downloadVEBtn;
		protected System.Web.UI.WebControls.Button sendIRBtn;
		protected System.Web.UI.HtmlControls.HtmlTable validIR_Table;
		protected System.Web.UI.HtmlControls.HtmlTable invalidIR_Table;
		protected System.Web.UI.HtmlControls.HtmlTable inputsTable;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			Response.Cache.SetCacheability( HttpCacheability.NoCache ); 

			if ( !Page.IsPostBack )
			{
				// The timeout must use the invariant full date/time pattern "F", the same pattern
				// the operator console uses when it builds this page's link; a missing or
				// differently formatted value makes ParseExact throw.
				ViewState[ "irTimeoutDate" ] = DateTime.ParseExact( Request[ "irTimeoutDate" ], "F", DateTimeFormatInfo.InvariantInfo );

				// The stored value is compared with UtcNow, so it is read as a UTC time, and the
				// request is open up to and including that moment. Later postbacks check this
				// ViewState copy rather than the query string.
				if ( DateTime.UtcNow <= (DateTime) ViewState[ "irTimeoutDate" ] )
				{
					ViewState[ "appId" ] = Convert.ToInt32( Request[ "appId" ] );
					ViewState[ "procId" ] = Convert.ToInt32( Request[ "procId" ] );
					// The raw query-string values become directory names below, so each must be a
					// single path segment; the ToInt32 calls above have already thrown for a
					// non-numeric appId or procId.
					if ( !IsPathSegment( Request[ "ownerId" ] ) || !IsPathSegment( Request[ "appId" ] ) || !IsPathSegment( Request[ "procId" ] ) )
						throw new HttpException( 400, "Invalid input request parameters." );

					// Directory layout is server root, owner, app, a Processes folder, then the
					// process: owner 7, app 3, process 12 gives root\7\3\Processes\12. Every file
					// this page reads or writes lives here.
					ViewState[ "procPath" ] = Global.DedipServerPath + "\\" + Request[ "ownerId" ] + "\\" + Request[ "appId" ] + "\\Processes\\" + Request[ "procId" ];

					HandleIR();
				}
				else
				{		
					Response.Write( "<script>alert( 'Input request has timed out!' );</script>" );
					Response.Write( "<script>window.close();</script>" );
				}
			}
		}

		private void HandleIR()
		{
			// An existing InputRequest_VE.txt marks the request as already failed, and the
			// short-circuit then skips revalidation; otherwise validation runs and writes that
			// file itself on failure. An upload deletes both files first, so a replacement is
			// judged only by its own validation.
			if ( File.Exists( ViewState[ "procPath" ].ToString() + "\\InputRequest_VE.txt" ) || !ValidateRequestFile( ViewState[ "procPath" ].ToString() + "\\InputRequest.xml" ) )
			{
				Response.Write( "<script>alert( 'Validation of input request file failed!' );</script>" );
				invalidIR_Table.Visible = true;
				validIR_Table.Visible = false;
			}		
			else // valid request
			{
				invalidIR_Table.Visible = false;
				validIR_Table.Visible = true;
				ParseIR();
			}
		}

		/// <summary>
		/// Builds the input form: each InputRequest element's first child holds the label, its
		/// second child holds the default text and names the control type by its element name, and
		/// an optional third child holds a tooltip. Any failure, such as a missing Id attribute or
		/// fewer than two children, is logged and alerted, and rows already added stay on the page.
		/// </summary>
		private void ParseIR()
		{										
			TextBox inputTextBox;
			string id, labelText;
			string tooltipText;
			
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load( ViewState[ "procPath" ].ToString() + "\\InputRequest.xml" );  
			
				XmlNodeList xnList = xmlDoc.SelectNodes( "/InputRequests/InputRequest" );
				foreach ( XmlNode xn in xnList ) 
				{			
					id = xn.Attributes.GetNamedItem( "Id" ).Value;			  
					labelText = xn.ChildNodes.Item( 0 ).InnerText;
					string defaultText = xn.ChildNodes.Item( 1 ).InnerText;
					// A second-child name other than TextBox or TextArea matches neither case of
					// the switch below, so the text box keeps its default settings.
					string type = xn.FirstChild.NextSibling.LocalName; 
					// Stays empty unless the element has exactly three children; with more, no
					// tooltip is shown.
					tooltipText = "";

					// tooltip might or might not exist in input request file
					if ( xn.ChildNodes.Count == 3 )
						tooltipText = xn.ChildNodes.Item( 2 ).InnerText;

					// Each field is a stack of single-cell rows: spacer, label, optional spacer
					// and tooltip, spacer, text box, spacer. Label and tooltip text come from the
					// request file and go through HtmlEncode.
					AddInputsRow( new LiteralControl( "&nbsp;" ) );
					AddInputsRow( new LiteralControl( "<DIV style=\"DISPLAY: inline; WIDTH: 300px\" align=\"left\"><font color=\"black\">" + Server.HtmlEncode( labelText ) + "</font></DIV>" ) );

					if ( !tooltipText.Equals( "" ) )
					{
						AddInputsRow( new LiteralControl( "&nbsp;" ) );
						AddInputsRow( new LiteralControl( "<DIV style=\"DISPLAY: inline; WIDTH: 300px\" align=\"justify\">" + Server.HtmlEncode( tooltipText ) + "</DIV>" ) );
					}
	                
					AddInputsRow( new LiteralControl( "&nbsp;" ) );
	                
					inputTextBox = new TextBox();
					// The control ID is the request's Id; SendIR later looks each answer up in
					// Request.Form by this same Id.
					inputTextBox.ID = id;
					inputTextBox.Width = 300;
					inputTextBox.Text = defaultText;
	                
					// TextBox gives one line limited to 30 characters; TextArea gives a 100-pixel
					// multi-line box limited to 200.
					switch( type )
					{
						case "TextBox":
							inputTextBox.TextMode = TextBoxMode.SingleLine; 
							inputTextBox.MaxLength = 30;
							break;
	                    		
						case "TextArea":
							inputTextBox.TextMode = TextBoxMode.MultiLine;
							inputTextBox.Height = 100;
							inputTextBox.MaxLength = 200;
							break;
					}
					AddInputsRow( inputTextBox );
					AddInputsRow( new LiteralControl( "&nbsp;" ) );
				}
			}
			catch ( Exception e )
			{
				using ( NDC.Push( "" ) )
				{
					Global.Logger.Error( "Error while parsing valid Input request.", e );
				}

				// JavaScriptStringEncode keeps quotes or line breaks in the message from ending
				// the alert's string literal.
				Response.Write( "<script>alert( 'Error while parsing valid Input request: " + HttpUtility.JavaScriptStringEncode( e.Message ) + "' );</script>" );
			}
		}

		/// <summary>
		/// Appends one centred single-cell row to inputsTable; rows appear in call order, which
		/// fixes the form's vertical layout.
		/// </summary>
		private void AddInputsRow( Control control )
		{
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			cell.Align = "center";
			cell.Controls.Add( control );
			row.Cells.Add( cell );
			inputsTable.Rows.Add( row );
		}

		protected void SendIR( Object sender, EventArgs e )
		{			
			if ( DateTime.UtcNow <= (DateTime) ViewState[ "irTimeoutDate" ] )
			{			
				// The request file is loaded before DeleteIRFiles removes it, because its Ids are
				// still needed to name the values. The text boxes built by ParseIR are not rebuilt
				// on postback, so each answer is read from Request.Form by Id rather than from a
				// control.
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load( ViewState[ "procPath" ].ToString() + "\\InputRequest.xml" );
				DeleteIRFiles();

				// Clearing InputRequest on the process object also removes the Input Request link
				// that the operator console adds only while this flag is set.
				Proc proc = AppManager.GetProc( (int) ViewState[ "appId" ], (int) ViewState[ "procId" ] );
				proc.InputRequest = false;

				// write the values typed into InputValues.xml (which wakes TransferInputRequest) as
				// <InputValues><InputValue Id="...">value</InputValue>...</InputValues>:
				XmlTextWriter xtw = new XmlTextWriter( File.OpenWrite( ViewState[ "procPath" ].ToString() + "\\InputValues.xml" ), null );
				xtw.WriteStartElement( "InputValues" );
				foreach ( XmlNode xn in xmlDoc.SelectNodes( "/InputRequests/InputRequest" ) )
				{
					xtw.WriteStartElement( "InputValue" );
					xtw.WriteAttributeString( "Id", xn.Attributes.GetNamedItem( "Id" ).Value );
					xtw.WriteString( Request.Form[ xn.Attributes.GetNamedItem( "Id" ).Value ] );
					xtw.WriteEndElement();
				}
				xtw.WriteEndElement();
				// Closing the writer flushes the XML and closes the file stream it was given.
				xtw.Close();

				Response.Write( "<script>window.close();</script>" );
			}
			else
			{			
				Response.Write( "<script>alert( 'Input request has timed out!' );</script>" );
				Response.Write( "<script>window.close();</script>" );	
			}
		}

		/// <summary>
		/// Runs like IgnoreIR, but also aborts the process once its values file is emptied; the
		/// recorded error appears among the console's alerts.
		/// </summary>
		protected void AbortIR( Object sender, EventArgs e )
		{
			if ( DateTime.UtcNow <= (DateTime) ViewState[ "irTimeoutDate" ] )
			{
				DeleteIRFiles();

				Proc proc = AppManager.GetProc( (int) ViewState[ "appId" ], (int) ViewState[ "procId" ] );
				proc.ProcErrors.Add( "Process aborted by user: invalid input request generated by process." );
				proc.InputRequest = false;

				// delete contents of InputValues.xml file:
				FileStream fs = File.OpenWrite( ViewState[ "procPath" ].ToString() + "\\InputValues.xml" );
				// SetLength(0) empties the file that OpenWrite opened or created, so the process
				// finds an empty InputValues.xml instead of values.
				fs.SetLength( 0 );
				fs.Close();

				proc.Abort();
				
				Response.Write( "<script>window.close();</script>" );	
			}
			else
			{			
				Response.Write( "<script>alert( 'Input request has timed out!' );</script>" );
				Response.Write( "<script>window.close();</script>" );	
			}
		}

		/// <summary>
		/// Lets the process continue without answers: the request files are removed, an error is
		/// recorded and InputValues.xml is left empty, but unlike AbortIR the process is not
		/// aborted.
		/// </summary>
		protected void IgnoreIR( Object sender, EventArgs e )
		{
			if ( DateTime.UtcNow <= (DateTime) ViewState[ "irTimeoutDate" ] )
			{
				DeleteIRFiles();

				Proc proc = AppManager.GetProc( (int) ViewState[ "appId" ], (int) ViewState[ "procId" ] );
				proc.ProcErrors.Add( "Invalid input request generated by process; user choose to attempt to ignore this input request." );
				proc.InputRequest = false;
				
				// delete contents of InputValues.xml file:
				FileStream fs = File.OpenWrite( ViewState[ "procPath" ].ToString() + "\\InputValues.xml" );
				fs.SetLength( 0 );
				fs.Close();
								
				Response.Write( "<script>window.close();</script>" );
			}
			else
			{			
				Response.Write( "<script>alert( 'Input request has timed out!' );</script>" );
				Response.Write( "<script>window.close();</script>" );	
			}
		}

		protected void UploadIR( Object sender, EventArgs e )
		{		
			if ( DateTime.UtcNow <= (DateTime) ViewState[ "irTimeoutDate" ] )
			{			
				// check that file was uploaded:
				HttpPostedFile f = Request.Files[ 0 ];

				// A zero length means no file or an empty one was posted; in that case the old
				// request files stay in place and the user is alerted.
				if ( f.ContentLength > 0 )
				{			
					// delete existing Input Request and associated VE files:
					DeleteIRFiles();

					// save request file in process directory:
					f.SaveAs( ViewState[ "procPath" ].ToString() + "\\InputRequest.xml" );
					
					// Revalidates the saved file and, if it passes, builds the input form in place
					// of the invalid-request panel.
					HandleIR();
				}
				else
					Response.Write( "<script>alert( 'Invalid file path entered!' );</script>" );
			}
			else
			{
				Response.Write( "<script>alert( 'Input request has timed out!' );</script>" );
				Response.Write( "<script>window.close();</script>" );	
			}
		}

		protected void DownloadVEs( Object sender, EventArgs e )
		{
		    if ( DateTime.UtcNow <= (DateTime) ViewState[ "irTimeoutDate" ] )
			{
				// Sends the error text written by ValidateRequestFile as a plain-text attachment
				// named after the procId in the query string.
				byte[] bytes = ReadInFile( ViewState[ "procPath" ].ToString() + "\\InputRequest_VE.txt" );

				Response.Clear();
				Response.AppendHeader( "Content-Disposition", "attachment; filename=InputRequest" + Request[ "procId" ] + "_VE.txt" );
				Response.ContentType = "text/plain"; 				
				Response.OutputStream.Write( bytes, 0, bytes.Length );				
				// Response.End stops the page here, so the page's own markup is not appended to
				// the download.
				Response.End();
			}
			else
			{			
				Response.Write( "<script>alert( 'Input request has timed out!' );</script>" );
				Response.Write( "<script>window.close();</script>" );	
			}
		}

		protected void DownloadIR( Object sender, EventArgs e )
		{
			if ( DateTime.UtcNow <= (DateTime) ViewState[ "irTimeoutDate" ] )
			{
				// Same steps as DownloadVEs, but for the request XML itself, sent as text/xml.
				byte[] bytes = ReadInFile( ViewState[ "procPath" ].ToString() + "\\InputRequest.xml" );

				Response.Clear();
				Response.AppendHeader( "Content-Disposition", "attachment; filename=InputRequest" + Request[ "procId" ] + ".xml" );
				Response.ContentType = "text/xml"; 				
				Response.OutputStream.Write( bytes, 0, bytes.Length );				
				Response.End();
			}
			else
			{			
				Response.Write( "<script>alert( 'Input request has timed out!' );</script>" );
				Response.Write( "<script>window.close();</script>" );	
			}
		}

		/// <summary>
		/// Reads the whole file into an array sized to its length with a single Read call; a
		/// missing file makes OpenRead throw.
		/// </summary>
		private byte[] ReadInFile( string filePath )
		{ 
			byte[] bytes = null;
			FileStream fs = File.OpenRead( filePath );
			bytes = new byte[ fs.Length ];
			fs.Read( bytes, 0, (int) fs.Length );
			fs.Close();

			fs = null;
			return bytes;
		}

		/// <summary>
		/// True only for a non-empty name that is not . or .. and has no character invalid in a
		/// file name, which on Windows includes both slash characters: "12" passes, "..\12" fails.
		/// </summary>
		private static bool IsPathSegment( string name )
		{
			return name != null && name.Length > 0 && name != "." && name != ".."
				&& name.IndexOfAny( Path.GetInvalidFileNameChars() ) < 0;
		}

		/// <summary>
		/// File.Delete does nothing when a file is absent, so this can run both before an upload
		/// and when a request ends.
		/// </summary>
		private void DeleteIRFiles()
		{
			File.Delete( ViewState[ "procPath" ].ToString() + "\\InputRequest.xml" );
			File.Delete( ViewState[ "procPath" ].ToString() + "\\InputRequest_VE.txt" );	
		}

		/// <summary>
		/// Returns false and writes InputRequest_VE.txt when the file is not well-formed or schema
		/// validation reports an error; ValidationHandler drops warnings. DTD processing is
		/// prohibited, so a DOCTYPE causes a parse error.
		/// </summary>
		private bool ValidateRequestFile( string inputRequestPath )
		{
			// set up validation buffer:
			buffer = new StringBuilder( 1024 );

			XmlTextReader xtr = new XmlTextReader( inputRequestPath );
			xtr.DtdProcessing = DtdProcessing.Prohibit;
			XmlValidatingReader xvr = new XmlValidatingReader( xtr );
			xvr.ValidationType = ValidationType.Schema;
			xvr.ValidationEventHandler += new ValidationEventHandler( ValidationHandler );
			
			// make sure XML is well-formed:
			try
			{
				// Reading to the end is what drives validation, each problem reaching
				// ValidationHandler; a parse error stops the read at that point and is added as
				// one more message.
				while ( xvr.Read() ){}
			}
			catch ( XmlException e )
			{
				buffer.AppendFormat( "\nError parsing {0} ! {1}", inputRequestPath, e.Message );
			}
			xvr.Close();	// closes the request file too

			if ( buffer.Length > 0 )
			{
				// Both inserts go at position 0, so the one made later, the title, ends up first.
				buffer.Insert( 0, "================================\n" );
				buffer.Insert( 0, "Input Request Validation Errors:" );
				
				// write buffer contents to a text file:
				string validationErrors = "" + buffer;
				// File.Create replaces any earlier error file.
				FileStream fs = File.Create( ViewState[ "procPath" ].ToString() + "\\InputRequest_VE.txt", 1024 );

				// Encoded as ASCII, so any non-ASCII character in a message is written as '?'.
				fs.Write( Encoding.ASCII.GetBytes( validationErrors ), 0, Encoding.ASCII.GetByteCount( validationErrors ) );
				
				fs.Close();	// flushes buffer contents to file...

				// validation error(s):
				return false;
			}
			else
				return true;
		}

		private void ValidationHandler( Object sender, ValidationEventArgs args )
		{
			// a request that names no schema draws a warning for each element; only errors make it invalid
			if ( args.Severity == XmlSeverityType.Warning )
				return;

			// Each error becomes a severity line and a message line followed by a blank line.
			buffer.AppendFormat( "SEVERITY: {0}\n", args.Severity );
			buffer.AppendFormat( "MESSAGE : {0}\n\n", args.Message );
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
