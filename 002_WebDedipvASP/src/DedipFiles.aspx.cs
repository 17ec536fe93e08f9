/*
 * Lists the stored files of one application or one of its processes as HTML tables on a tabbed
 * page. On the first request Page_Load picks the scope from the procId query value: "-1" means
 * application input files, anything else means the process's five file categories. GetFileInfo
 * runs the GetFiles stored procedure and passes each result set to ProcessFiles, which turns the
 * rows into a table with view, download and, in edit mode, delete actions. Postbacks do nothing,
 * so the page is rebuilt only from query-string values.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.Web.UI.WebControls;
using System.Text;

namespace WebDedip_vASP
{
	public class DedipFiles : System.Web.UI.Page
	{
		protected Microsoft.Web.UI.WebControls.TabStrip filesTabStrip;
		protected Microsoft.Web.UI.WebControls.MultiPage filesMultiPage;
		protected Microsoft.Web.UI.WebControls.Tab inputFilesTab;
		protected Microsoft.Web.UI.WebControls.Tab sourceFilesTab;
		protected Microsoft.Web.UI.WebControls.Tab compiledFilesTab;
		protected Microsoft.Web.UI.WebControls.Tab execFilesTab;
		protected Microsoft.Web.UI.WebControls.Tab outputFilesTab;
		protected Microsoft.Web.UI.WebControls.Tab errorFilesTab;
		protected System.Web.UI.HtmlControls.HtmlInputButton uploadBtn;

		/// <summary>
		/// Each container receives the table for one tab; result collects error text and any
		/// errorMsg passed in the query string.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlGenericControl inputFiles;
		protected System.Web.UI.HtmlControls.HtmlGenericControl sourceFiles;
		protected System.Web.UI.HtmlControls.HtmlGenericControl compiledFiles;
		protected System.Web.UI.HtmlControls.HtmlGenericControl execFiles;
		protected System.Web.UI.HtmlControls.HtmlGenericControl outputFiles;
		protected System.Web.UI.HtmlControls.HtmlGenericControl errorFiles;
		protected System.Web.UI.HtmlControls.HtmlGenericControl result;

		/// <summary>
		/// URL-encodes seven incoming query values into one query string, which the delete links
		/// carry on to DedipFileRequestHandler.ashx.
		/// </summary>
		protected string RequestParams 
		{ 
			get 
			{ 
				return "ownerId="   + HttpUtility.UrlEncode(Request["ownerId"])
					 + "&appId="    + HttpUtility.UrlEncode(Request["appId"])
					 + "&procId="   + HttpUtility.UrlEncode(Request["procId"])
					 + "&typeFiles=" + HttpUtility.UrlEncode(Request["typeFiles"])
					 + "&mode="     + HttpUtility.UrlEncode(Request["mode"])
					 + "&appName="  + HttpUtility.UrlEncode(Request["appName"])
					 + "&procName=" + HttpUtility.UrlEncode(Request["procName"]);
			} 
		}
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// No caching, so each visit re-reads the file lists and shows uploads or deletions
			// straight away.
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
			if (!Page.IsPostBack)
			{
				// procId and mode must both be in the query string, because Equals is called on
				// them directly. Only one scope is loaded, and the tabs of the other scope are
				// disabled.
				if (!Request["procId"].Equals("-1"))
				{
					inputFilesTab.Enabled = false;
					filesTabStrip.SelectedIndex = 1;
					GetFileInfo(true);
				}
				else
				{
					sourceFilesTab.Enabled    = false;
					compiledFilesTab.Enabled  = false;
					execFilesTab.Enabled      = false;
					outputFilesTab.Enabled    = false;
					errorFilesTab.Enabled     = false;
					filesTabStrip.SelectedIndex = 0;
					GetFileInfo(false);
				}
			
				// Only edit mode gets a working upload button; its onclick passes the file type
				// and the ids and names as JavaScript-encoded string arguments.
				if (Request["mode"].Equals("edit"))
				{
					uploadBtn.Attributes.Add("onclick",
						"uploadFilesPopUp('" + HttpUtility.JavaScriptStringEncode(Request["typeFiles"]) + "','"
						+ HttpUtility.JavaScriptStringEncode(Request["ownerId"]) + "','"   + HttpUtility.JavaScriptStringEncode(Request["appId"])    + "','"
						+ HttpUtility.JavaScriptStringEncode(Request["procId"])  + "','"   + HttpUtility.JavaScriptStringEncode(Request["appName"])  + "','"
						+ HttpUtility.JavaScriptStringEncode(Request["procName"])  + "')");
				}
				else
					uploadBtn.Disabled = true;

				// The error message is HTML-encoded and added after any text GetFileInfo has
				// already written.
				if ((Request["errorMsg"] != null) && !Request["errorMsg"].Equals(""))
					result.InnerHtml += "<br /><br />" + HttpUtility.HtmlEncode(Request["errorMsg"]);
			}
		}
		
		private void GetFileInfo(bool getProcFiles)
		{
			try
			{
				using (SqlConnection conn = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
				{
					using (SqlCommand cmd = new SqlCommand("GetFiles", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.Add("@id", SqlDbType.Int).Value = Convert.ToInt32(getProcFiles? 
							Request["procId"] : Request["appId"]);
						
						cmd.Parameters.Add("@isProcId", SqlDbType.Bit).Value = getProcFiles;
						conn.Open();
						// CloseConnection makes closing the reader close the connection too.
						SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.CloseConnection);
						if (getProcFiles)
						{
							// The process branch expects five result sets in this order: source,
							// compiled, executable, output, error. Each NextResult moves to the
							// next set, and each table is tagged with its data-set name for the
							// file links.
							sourceFiles.InnerHtml	= ProcessFiles(rd, "SourceFiles.data");
							rd.NextResult();
							compiledFiles.InnerHtml	= ProcessFiles(rd, "CompiledSourceFiles.data");
							rd.NextResult();
							execFiles.InnerHtml		= ProcessFiles(rd, "ExecutableFiles.data");
							rd.NextResult();
							outputFiles.InnerHtml	= ProcessFiles(rd, "OutputFiles.data");
							rd.NextResult();
							errorFiles.InnerHtml	= ProcessFiles(rd, "ErrorFiles.data");
						}
						else
							inputFiles.InnerHtml = ProcessFiles(rd, "InputFiles.data");

						rd.Close();
					}
				}
			}
			catch (Exception e)
			{
				using (log4net.NDC.Push(""))
					Global.Logger.Error("Error occurred while retrieving file information.", e);
				result.InnerHtml = "Error occurred while retrieving file information: " + e.Message;
			}
		}

		/// <summary>
		/// Reads the current result set as (id int, name, size in bytes int, content type) and
		/// returns a complete table. With no rows, only the header and spacer rows are returned.
		/// The reader is left on the same result set, so the caller must move on with NextResult.
		/// </summary>
		private string ProcessFiles(SqlDataReader rd, string dsName)
		{
			StringBuilder sb = new StringBuilder(1024);
			sb.Append("<table align=\"center\" width=\"90%\" border=\"0\" ");
			sb.Append("cellspacing=\"2\" cellpadding=\"2\">");
			sb.Append("<tr><td>&nbsp;</td></tr>");
			sb.Append("<tr><td width=\"60%\"><span ");
			sb.Append("class=\"dimColor\">File Name</span></td>");
			sb.Append("<td width=\"20%\" align=\"center\"><span ");
			sb.Append("class=\"dimColor\">File Size</span></td>");
			sb.Append("<td width=\"20%\" align=\"center\"><span ");
			sb.Append("class=\"dimColor\">File Ext.</span>");
			sb.Append("</td></tr>");
			sb.Append("<tr><td>&nbsp;</td></tr>");
						
			while(rd.Read())
			{
				int fileId			= rd.GetInt32(0);
				string fileName		= rd.GetString(1);
				string contentType;
				string fileSize		= "";
				string fileExt;
				// Integer bytes are turned into decimal KB. Below 1024 KB the value is shown in KB
				// to one decimal place, otherwise in MB to two, e.g. 1536 bytes gives "1.5 KB" and
				// 2621440 bytes gives 2560 KB, shown as "2.5 MB".
				decimal size		= (Convert.ToDecimal(rd.GetInt32(2) )/1024);
				if (size < 1024)
					fileSize = System.Math.Round(size, 1) + " KB";
				else
					fileSize = System.Math.Round(size/1024, 2) + " MB";
				
				contentType	= rd.GetString(3);
				// The extension runs from the last dot and keeps the dot, e.g. "build.bat" gives
				// ".bat" and "data.tar.gz" gives ".gz". A name with no dot gets an empty
				// extension.
				int index	= fileName.LastIndexOf('.');
				fileExt		= (index != -1)? fileName.Substring(index) : "";
				
				// Name and content type are first JavaScript-encoded for the string literal, then
				// attribute-encoded because the call sits inside a double-quoted HTML attribute.
				sb.Append("<tr><td><div onmouseover=\"underlineTxt()\" onmouseout=\"noUnderlineTxt()\" onclick=\"javascript:dedipFilePopUp('");
				sb.Append(fileId);
				sb.Append("','");
				sb.Append(HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(fileName)));
				sb.Append("','");
				sb.Append(HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(contentType)));
				sb.Append("','view','");
				sb.Append(dsName);
				sb.Append("');\">");
				sb.Append(HttpUtility.HtmlEncode(fileName));
				sb.Append("</div>");
				
				// The delete link appears only in edit mode and carries the full RequestParams set
				// along with the file id and data-set name.
				if (Request["mode"].Equals("edit"))
				{
					sb.Append(" [ <a href=\"DedipFileRequestHandler.ashx?file_Id=");
					sb.Append(fileId + "&dsName=" + dsName + "&" + RequestParams);
					sb.Append("&action=delete&fileName=" + HttpUtility.UrlEncode(fileName) + "\">Del</a> ] ");
				}
				// The download link is always present and passes the content type, so the handler
				// can serve the file by its stored type.
				sb.Append("[ <a href=\"DedipFileRequestHandler.ashx?file_Id=");
				sb.Append(fileId + "&dsName=" + dsName + "&ownerId=" + HttpUtility.UrlEncode(Request["ownerId"]) + "&appId=" + HttpUtility.UrlEncode(Request["appId"]) + "&procId=" + HttpUtility.UrlEncode(Request["procId"])); 
				sb.Append("&fileName=" + HttpUtility.UrlEncode(fileName) + "&contentType=" + HttpUtility.UrlEncode(contentType));
				sb.Append("&action=download\">Dnld</a> ]");
				sb.Append("</td><td align=\"center\">");
				sb.Append(fileSize);
				sb.Append("</td><td align=\"center\">");
				sb.Append(fileExt);
				sb.Append("</td></tr>");
			}

			sb.Append("<tr><td>&nbsp;</td></tr>");
			sb.Append("</table>");
			return sb.ToString();
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent hooks Page_Load before base.OnInit runs.
		/// </summary>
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
