/*
 * Lets a user upload files, either as input files of an application (procId "-1") or as source or
 * executable files of one process. Each of the five file slots has a pair of radio buttons, and
 * the checked "S" button marks that slot as source. The first load stores the mode, ids and a
 * "nothing saved yet" flag in ViewState. The upload click loads only the XML file catalogs that
 * the posted files need, hands each file to DedipFileManager.SaveFile, builds an HTML result list
 * and writes changed catalogs back. A script setting top.returnValue tells the opening window
 * whether any file was saved.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using log4net;


namespace WebDedip_vASP
{
	/// <summary>
	/// Summary description for UploadFiles.
	/// </summary>
	public class UploadFiles : Page
	{
		protected StringBuilder buffer = new StringBuilder(1024);
		protected HtmlGenericControl message;
		protected Button uploadBtn;
		protected string typeUpload;
		protected RadioButton radBtnS_0;
		protected RadioButton radBtnE_0;
		protected RadioButton radBtnS_1;
		protected RadioButton radBtnE_1;
		protected RadioButton radBtnS_2;
		protected RadioButton radBtnE_2;
		protected RadioButton radBtnS_3;
		protected RadioButton radBtnE_3;
		protected RadioButton radBtnS_4;
		protected RadioButton radBtnE_4;
		/// <summary>
		/// One flag per file slot, true when the slot's "S" button is checked; on postback it is
		/// refilled from ViewState and the current buttons.
		/// </summary>
		bool[] radBtnsS;
		
		private void Page_Load(object sender, EventArgs e)
		{
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
				
			if ( !Page.IsPostBack ) 
			{
				// The opener sees "false" unless a later postback saves a file and writes "true".
				Response.Write("<script>top.returnValue=\"false\";</script>");
				// Cleared by UploadFile after the first successful save and kept across postbacks.
				this.ViewState["noFilesToUpload"] = true;
				this.ViewState["procId"] = Convert.ToInt32( Request["procId"] );
				this.ViewState["appId"] = Convert.ToInt32( Request["appId"] );
				
				if( Request["procId"].Equals("-1") ) 
				{
					typeUpload = "Input";
					radBtnS_0.Visible = false;
					radBtnE_0.Visible = false;
					radBtnS_1.Visible = false;
					radBtnE_1.Visible = false;
					radBtnS_2.Visible = false;
					radBtnE_2.Visible = false;
					radBtnS_3.Visible = false;
					radBtnE_3.Visible = false;
					radBtnS_4.Visible = false;
					radBtnE_4.Visible = false;
				}
				else 
				{
					typeUpload = "Source or Executable";
					radBtnsS = new bool[5];
					this.ViewState["radBtnsS"] = radBtnsS;
				}
				this.ViewState["typeUpload"] = typeUpload;
				message.InnerHtml = "<div align=\"center\">Please select which " + typeUpload + " file(s) you want to upload</div>";
			}
			else 
			{
				typeUpload = (string)this.ViewState["typeUpload"];
				if( !Request["procId"].Equals("-1") ) 
				{
					radBtnsS = (bool[])this.ViewState["radBtnsS"];
					// The "E" buttons are not read; a slot counts as executable whenever its "S"
					// button is unchecked.
					radBtnsS[0] = radBtnS_0.Checked;
					radBtnsS[1] = radBtnS_1.Checked;
					radBtnsS[2] = radBtnS_2.Checked;
					radBtnsS[3] = radBtnS_3.Checked;
					radBtnsS[4] = radBtnS_4.Checked;
				}
			}
			
		}

		protected void UploadBtnClicked(object sender, System.EventArgs e)
		{
			string pathFile = null;
			DataSet dsInput      = null;
			DataSet dsSource     = null;
			DataSet dsExecutable = null;
			bool allFilesUploaded = true;

			buffer.Append("<br><ol>");
			
			try
			{
				HttpFileCollection my_files = Request.Files;
				if( !Request["procId"].Equals("-1") ) 
				{
					// Process files live under DedipServerPath\ownerId\appId\Processes\procId,
					// input files directly under DedipServerPath\ownerId\appId.
					pathFile = Global.DedipServerPath + "\\" + Request["ownerId"] + 
							   "\\" + Request["appId"] + "\\Processes\\" +
							   Request["procId"];
					EnsureUnderServerPath(pathFile);
					bool s = false;
					bool exe = false;
					// Each catalog is loaded at most once and only if some slot with content needs
					// it; the loop stops once both are loaded. Slot i is taken as the posted file
					// at index i.
					for(int i=0; i<radBtnsS.Length; i++)
					{
						if( !s && radBtnsS[i] && my_files[i].ContentLength>0 )
						{
							dsSource = new DataSet();
							dsSource.ReadXml( pathFile + "\\SourceFiles.data", XmlReadMode.ReadSchema );
							s = true;
						}
						if( !exe && !radBtnsS[i] && my_files[i].ContentLength>0 )
						{
							dsExecutable = new DataSet();
							dsExecutable.ReadXml( pathFile + "\\ExecutableFiles.data", XmlReadMode.ReadSchema );
							exe = true;
						}
						if( s && exe )
							break;
					}
				}
				else 
				{
					pathFile = Global.DedipServerPath + "\\" + Request["ownerId"] + 
							   "\\" + Request["appId"] ;
					EnsureUnderServerPath(pathFile);
					dsInput = new DataSet();
					dsInput.ReadXml( pathFile + "\\InputFiles.data", XmlReadMode.ReadSchema );
				}	
				
				// bail if no files are there
				if ( dsInput==null && dsSource==null && dsExecutable==null )
					return;
				
				// Routing: source when that catalog is loaded and the slot is marked source,
				// executable when loaded and unmarked, otherwise input. In process mode every slot
				// with content has its catalog loaded, so the input branch is reached only in
				// input mode.
				for (int i=0; i< Request.Files.Count; i++)
				{
					HttpPostedFile myFile = my_files[i];
					if( myFile.ContentLength <= 0 ) continue;
					else 
					{
						if ( (dsSource!=null) && radBtnsS[i] )
							allFilesUploaded = UploadFile(myFile, dsSource, "source");
						else if ( (dsExecutable!=null) && (!radBtnsS[i]) )
							allFilesUploaded = UploadFile(myFile, dsExecutable, "executable");
						else 
							allFilesUploaded = UploadFile(myFile, dsInput, "input");
					}
				}

				my_files = null;

				// Close the appended ol element
				buffer.Append("</ol>");
				
				// Update the message with the status results
				message.InnerHtml = buffer.ToString();
				// Each request creates a new page, so the field initializer provides a fresh
				// buffer next time.
				buffer = null;

				// allFilesUploaded holds the result of the last file processed. While nothing has
				// been saved in any request, a successful last file brings back the prompt; once a
				// save has happened the opener gets "true".
				if( (bool)this.ViewState["noFilesToUpload"] ) 
				{
					if( allFilesUploaded )
						message.InnerHtml = "<div align=\"center\">Please select which " + typeUpload + " file(s) you want to upload</div>";
				}
				else 
				{
					Response.Write("<script>top.returnValue=\"true\";</script>");
				}
					

				// Only catalogs changed since ReadXml are written back, with their schema, to the
				// same file they were read from.
				if ( (dsSource!=null) && dsSource.HasChanges())
				{
					dsSource.Tables[0].AcceptChanges();
					dsSource.WriteXml(pathFile + "\\SourceFiles.data", XmlWriteMode.WriteSchema);
				}
				if ( (dsExecutable!=null) && dsExecutable.HasChanges())
				{
					dsExecutable.Tables[0].AcceptChanges();
					dsExecutable.WriteXml(pathFile + "\\ExecutableFiles.data", XmlWriteMode.WriteSchema);
				}
				if ( dsInput!=null && dsInput.HasChanges())
				{
					dsInput.Tables[0].AcceptChanges();
					dsInput.WriteXml(pathFile + "\\InputFiles.data", XmlWriteMode.WriteSchema);
				}
			}
			catch (Exception ex)
			{
				using(log4net.NDC.Push(""))
				{
					Global.Logger.Error("",ex);
				}
				// The message is HTML-encoded because it goes into InnerHtml.
				message.InnerHtml = "Error Occurred: " + HttpUtility.HtmlEncode(ex.Message);
			}
		}

		/// <summary>
		/// Both paths are made absolute with a trailing backslash, so ".." segments are resolved
		/// and a sibling folder such as "root2" does not pass as "root". The comparison ignores
		/// case; a path outside the root throws, which the caller's catch reports.
		/// </summary>
		private static void EnsureUnderServerPath(string path)
		{
			string basePath = Path.GetFullPath(Global.DedipServerPath + "\\");
			string fullPath = Path.GetFullPath(path + "\\");
			if (fullPath.Length < basePath.Length ||
				String.Compare(fullPath, 0, basePath, 0, basePath.Length, true, CultureInfo.InvariantCulture) != 0)
				throw new ArgumentException("Invalid file location: " + path);
		}

		private bool UploadFile(HttpPostedFile file, DataSet ds, string fileType)
		{
			string pathFilename;
			string fileContentType;
			int fileContentLength;
			byte[] fileContent;

			pathFilename      = null;
			fileContentType   = file.ContentType; 
			fileContentLength = file.ContentLength; 
		
			int index = file.FileName.LastIndexOf('\\');
			// Keeps the text after the last backslash: "C:\a\b.txt" gives index 4, so Substring(5)
			// is "b.txt"; with no backslash -1 becomes 0 and the whole name stays.
			pathFilename = file.FileName.Substring(++index);
		
			fileContent = new BinaryReader(file.InputStream).ReadBytes(fileContentLength);

			try
			{
				// Input files are keyed by application id, process files by process id, both
				// stored in ViewState on the first load.
				int id = ( Request["procId"].Equals("-1") ) ? (int)this.ViewState["appId"] : (int)this.ViewState["procId"];
				// A false result is turned into an "already exists" exception, which the catch
				// below logs and adds to the list; the method then returns false.
				if (DedipFileManager.SaveFile(id, ds, pathFilename, fileContentType, fileType, fileContent))
				{
					// Yes, the row was INSERTED...Display this fact...
					buffer.Append("<li><span style=\"color:green;\">File <b>" + HttpUtility.HtmlEncode(file.FileName) +
						"</b> uploaded successfully.");
					
					buffer.Append(" </span></li><p></p>");
					

					this.ViewState["noFilesToUpload"] = false;
					// Marks in the session that a new build.bat (source) or run.bat (executable)
					// was uploaded; the name match is case-sensitive.
					if ( pathFilename.Equals("build.bat") && fileType.Equals("source") )
						Session["buildBatStatus"] = "U";  // new buildbat was uploaded
					else if ( pathFilename.Equals("run.bat") && fileType.Equals("executable") )
						Session["runBatStatus"] = "U";  // new runBat was uploaded
					return true;
				}
				 else
				throw new Exception(typeUpload + " file \"" + pathFilename + "\" already exists in the database for application \"" + 
						Request["appName"] + "\".");
			}
			catch (Exception ex)
			{
				using(log4net.NDC.Push(""))
				{
					Global.Logger.Error("",ex);
				}
				buffer.Append("<li>Error Occurred: ");
				buffer.Append(HttpUtility.HtmlEncode(ex.Message));
				buffer.Append("</li><p></p>");
			}
			return false;
		}
	
		
		#region Web Form Designer generated code
		
		override protected void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{   
			this.Load +=new EventHandler(Page_Load);
		}
		#endregion
	}
}
