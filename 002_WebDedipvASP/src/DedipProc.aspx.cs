/*
 * Drives a form for creating, editing or viewing one process of an application. The mode comes
 * from the query string and is held in ViewState, and the loaded Proc object is also kept in
 * ViewState between postbacks. Page_Load re-wires button handlers for the current mode on each
 * request. SetViewMode sets control state, and InitControls and FillPullDownLists load the values
 * from the Proc, the database and the agent web service. Create, update and file-status handlers
 * change the Proc, and CheckProcStatus moves it between "Raw" and "Configured" while keeping the
 * session's appStatus in step.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace WebDedip_vASP
{
	public class DedipProc : System.Web.UI.Page
	{
		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent attaches Page_Load before base.OnInit, so Page_Load runs on every
		/// request.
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
		
		protected System.Web.UI.WebControls.DropDownList procTypesPDL;
		protected System.Web.UI.WebControls.DropDownList ioDependPDL;
		protected System.Web.UI.WebControls.DropDownList depProcPDL;
		protected System.Web.UI.WebControls.DropDownList nodesPDL;
		protected System.Web.UI.WebControls.DropDownList DropDownList1;
		protected System.Web.UI.WebControls.DropDownList dependsOnPDL;
		protected System.Web.UI.WebControls.ListBox inputFilesLB;
		protected System.Web.UI.WebControls.Button createBtn;
		protected System.Web.UI.WebControls.Button procFiles;
		protected System.Web.UI.WebControls.Button delBtn;
		protected System.Web.UI.HtmlControls.HtmlInputButton close;
		protected System.Web.UI.WebControls.CheckBox runBatUploaded;
		protected System.Web.UI.WebControls.CheckBox buildBatUploaded;
		protected System.Web.UI.WebControls.CheckBox sourceBuild;
		protected System.Web.UI.WebControls.CheckBox interactive;
		protected System.Web.UI.WebControls.TextBox procName;
		protected System.Web.UI.WebControls.TextBox terminalId;
		protected System.Web.UI.WebControls.TextBox execTime;
		protected System.Web.UI.HtmlControls.HtmlGenericControl result;
		
		/// <summary>
		/// Stays null in create mode until Proc.Create succeeds. On postbacks it is restored from
		/// ViewState, so Proc must be serializable.
		/// </summary>
		private Proc proc;
		/// <summary>
		/// Builds a query string from the raw query values, without URL encoding.
		/// </summary>
		protected string RequestParams 
		{ 
			get 
			{ 
				return "ownerId=" + Request["ownerId"] 
					+ "&appId="   + Request["appId"]
					+ "&procId="  + Request["procId"]
					+ "&mode="    + Request["mode"]
					+ "&procName="+ Request["procName"]
					+ "&appName=" + Request["appName"]
					+ "&procRow=" + Request["procRow"]
					+ "&procCol=" + Request["procCol"];
			} 
		}

		/// <summary>
		/// Click handlers are added in code, so they must be re-attached on every request before
		/// postback events are raised. Their choice follows ViewState["mode"], not the query
		/// string, so after a successful create the next postback sends createBtn to UpdateProc.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
			if (!Page.IsPostBack)
			{
				// Sets the dialog's return value to "false" on first load. Only a successful
				// create, update or delete later writes "true".
				Response.Write("<script>top.returnValue=\"false\";</script>");
				delBtn.Attributes.Add("onclick", "return confirm( 'Are you sure you want to delete this process?' );");
				this.ViewState["mode"] = Request["mode"];
				SetViewMode(true);
			}
			else
			{
				// On postback proc comes only from ViewState. In create mode it is null until a
				// create succeeds.
				proc = (Proc) this.ViewState["proc"];
			}
			
			switch (this.ViewState["mode"].ToString())
			{
				case "create":
					createBtn.Click += new System.EventHandler(this.CreateProc);
					break;	
				case "edit":
					createBtn.Click += new System.EventHandler(this.UpdateProc);
					procFiles.Click += new System.EventHandler(this.UpdateBatCheckBoxes);	
					break;
			}
		}
		
		/// <summary>
		/// firstCall controls whether InitControls reloads the Proc from the query string.
		/// CreateProc passes false because proc is already set by Proc.Create.
		/// </summary>
		private void SetViewMode(bool firstCall)
		{
			switch (this.ViewState["mode"].ToString())
			{
				// In create mode proc is null, so FillPullDownLists fills only the type,
				// input-file and node lists and puts "None" into the dependency lists.
				case "create":
					FillPullDownLists();
					createBtn.Text 		 = "Create Proc";	
					procFiles.Enabled    = false;
					delBtn.Enabled       = false;
					sourceBuild.Checked	 = true;
					ioDependPDL.Enabled  = false;
					dependsOnPDL.Enabled = false;
					depProcPDL.Enabled   = false;
					inputFilesLB.Enabled = false;
					break;
				case "edit":
					// The Proc is stored in ViewState only here and after create or update, which
					// is how later postbacks find it.
					if (firstCall)
					{
						InitControls();
						this.ViewState["proc"] = proc;
					}

					createBtn.Text = "Update Proc";	
					delBtn.Enabled		 = true;
					procFiles.Enabled    = true;
					procFiles.Attributes.Add("onclick", "procFilesPopUp('edit','"
						+ HttpUtility.JavaScriptStringEncode(Request["appName"])  + "','"  + HttpUtility.JavaScriptStringEncode(procName.Text) + "','" + proc.OwnerId  
						+ "','"   + proc.AppId  + "','" + proc.ProcId + "')");
					ioDependPDL.Enabled  = true;
					dependsOnPDL.Enabled = true;
					depProcPDL.Enabled   = true;
					inputFilesLB.Enabled = true;
					close.Value = "Close";
					break;
				// Any mode other than create or edit gives a read-only form. Only the files popup
				// stays usable, opened in 'view' mode.
				default:
					if (firstCall)
						InitControls();

					terminalId.Enabled = false;
					execTime.Enabled   = false;
					procName.Enabled   = false;
					procTypesPDL.Enabled  = false;
					nodesPDL.Enabled     = false;
					ioDependPDL.Enabled  = false;
					dependsOnPDL.Enabled = false;
					depProcPDL.Enabled   = false;
					inputFilesLB.Enabled = false;
					procFiles.Enabled    = true;
					procFiles.Attributes.Add("onclick", "procFilesPopUp('view','"
						+ HttpUtility.JavaScriptStringEncode(Request["appName"])  + "','"  + HttpUtility.JavaScriptStringEncode(procName.Text) + "','" + proc.OwnerId  
						+ "','"   + proc.AppId  + "','" + proc.ProcId + "')");
					delBtn.Enabled       = false;
					createBtn.Enabled    = false;
					interactive.Enabled  = false;
					sourceBuild.Enabled  = false;
					// The button label is "Update Proc" for mode "view" and "OK" for any other
					// mode, but the button is disabled either way.
					if (((string)this.ViewState["mode"]).Equals("view"))
						createBtn.Text = "Update Proc";
					else
						createBtn.Text = "OK";	
					close.Value = "Close";
					break;
			}
		}

		/// <summary>
		/// Applies upload ("U") and delete ("D") markers for the build and run batch files from
		/// session state to the Proc and its checkboxes. Any other value leaves the flag unchanged.
		/// Both session keys must hold strings before this runs.
		/// </summary>
		protected void UpdateBatCheckBoxes(object sender, System.EventArgs e)
		{
			if (((string)(Session["buildBatStatus"])).Equals("U"))
			{
				proc.BuildBatUploaded = true;
				buildBatUploaded.Checked = true;
			}
			else if (((string)(Session["buildBatStatus"])).Equals("D"))
			{
				proc.BuildBatUploaded = false;
				buildBatUploaded.Checked = false;
			}

			if (((string)(Session["runBatStatus"])).Equals("U"))
			{
				proc.RunBatUploaded = true;
				runBatUploaded.Checked = true;		
			}
			else if (((string)(Session["runBatStatus"])).Equals("D"))
			{
				proc.RunBatUploaded = false;
				runBatUploaded.Checked = false;		
			}	
		
			// The markers are cleared so the same upload or delete is not applied again on a later
			// click. The status is then re-checked.
			Session["buildBatStatus"] = "";
			Session["runBatStatus"] = "";
			CheckProcStatus();
		}

		/// <summary>
		/// Moves the process between "Raw" and "Configured". A source-build process needs both
		/// batch files, while other processes need only the run file. For example, a Raw
		/// source-build process with only the run file uploaded stays Raw, but the same process
		/// without source build becomes Configured.
		/// </summary>
		private void CheckProcStatus()
		{
			if (proc.SourceBuild)
			{
				// When a process is promoted, the session appStatus becomes "Configured" only if
				// App.IsAppConfigured reports that the whole application is now configured.
				if (proc.ProcStatus.Equals("Raw") && proc.BuildBatUploaded && proc.RunBatUploaded)
				{
					proc.UpdateProcStatus("Configured");
						if (App.IsAppConfigured(proc.AppId))
						Session["appStatus"] = "Configured";
				}
				else if (proc.ProcStatus.Equals("Configured") || proc.ProcStatus.Equals("Ready"))
				{
					// A Configured or Ready process with a required file missing drops back to
					// Raw. An application marked "Configured" in the session drops to "Raw" with
					// it, while a "Ready" application keeps its status.
					if (!proc.BuildBatUploaded || !proc.RunBatUploaded)
					{
						proc.UpdateProcStatus("Raw");
						if (Session["appStatus"].Equals("Configured"))
							Session["appStatus"] = "Raw";
					}
				}
			}
			else
			{
				if (proc.ProcStatus.Equals("Raw") && proc.RunBatUploaded)
				{
					proc.UpdateProcStatus("Configured");
						if (App.IsAppConfigured(proc.AppId))
						Session["appStatus"] = "Configured";
				}
				else if (proc.ProcStatus.Equals("Configured") || proc.ProcStatus.Equals("Ready"))
				{
					if (!proc.RunBatUploaded)
					{
						proc.UpdateProcStatus("Raw");
						if (Session["appStatus"].Equals("Configured"))
							Session["appStatus"] = "Raw";
					}
				}
			}
		}

		/// <summary>
		/// Loads the Proc for the ids, name and grid position in the query string and copies its
		/// values into the controls. It must run before FillPullDownLists, which uses proc to
		/// pre-select list entries.
		/// </summary>
		private void InitControls()
		{
			proc = new Proc(Convert.ToInt32(Request["ownerId"]),  Convert.ToInt32(Request["appId"]),  
						    Convert.ToInt32(Request["procId"]),   Request["procName"],
							Convert.ToInt32(Request["procRow"]),  Convert.ToInt32(Request["procCol"]));

			procName.Text		= proc.ProcName;
			terminalId.Text		= proc.TerminalId;
			execTime.Text		= proc.ExecTime;	
			interactive.Checked = proc.Interactive;
			sourceBuild.Checked	= proc.SourceBuild;
			runBatUploaded.Checked = proc.RunBatUploaded;
			buildBatUploaded.Checked = proc.BuildBatUploaded;
			// Hiding the build checkbox also records the current source-build state, and
			// UpdateProc compares against it to spot a change.
			if (!sourceBuild.Checked)
				buildBatUploaded.Visible = false;

			FillPullDownLists();
		}
		
		private void FillPullDownLists()
		{
			ListItem li;
			
			using (SqlConnection conn = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using (SqlCommand cmd = new SqlCommand("GetListItems", conn))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add("@procId", SqlDbType.Int).Value = (proc != null)? Convert.ToInt32(Request["procId"]) : -1;
					cmd.Parameters.Add("@appId", SqlDbType.Int).Value = Convert.ToInt32(Request["appId"]);
					conn.Open();
					SqlDataReader rd = cmd.ExecuteReader(CommandBehavior.CloseConnection);
					// The result sets come in this order: process types, input files, and then,
					// for an existing process, depends-on, dependent processes and I/O
					// dependencies.
					AddListItems(rd, procTypesPDL, (proc != null)? proc.ProcType.ToString() : "");

					rd.NextResult();
					while(rd.Read())
					{
						li = new ListItem();
						li.Text  = rd.GetString(1);
						li.Value = rd.GetInt32(0).ToString();
						// Input files are matched by id string against the Proc's chosen list, so
						// several can be pre-selected.
						if (proc != null && proc.ChosenInputFiles.Contains(li.Value))
							li.Selected = true;

						inputFilesLB.Items.Add(li);
					}

					if (proc != null)
					{
						rd.NextResult();
						AddListItems(rd, dependsOnPDL, "");
						rd.NextResult();
						AddListItems(rd, depProcPDL, "");
						rd.NextResult();
						AddListItems(rd, ioDependPDL, "");
					}
					else
					{
						dependsOnPDL.Items.Add(new ListItem("None"));
						depProcPDL.Items.Add(new ListItem("None"));
						ioDependPDL.Items.Add(new ListItem("None"));
					}

					rd.Close();
				}
			}
			
			// The node table is a two-column string array, [i,0] id and [i,1] name. Length/2 gives
			// the row count, e.g. 3 nodes give Length 6 and 3 items.
			string[,] nodesInfo = DedipAgentWebServiceManager.GetDedipAgentIdsAndNames();
			
			string selectedNode = (proc != null)? proc.NodeId.ToString() : "";
			for (int i = 0; i < (nodesInfo.Length/2); i++)
			{
				li = new ListItem();
				li.Text  = nodesInfo[i, 1];
				li.Value = nodesInfo[i, 0];
				if (li.Value.Equals(selectedNode))
					li.Selected = true;

				nodesPDL.Items.Add(li);
			}
		}
		
		/// <summary>
		/// Adds one item per row of the current result set. With two columns, column 0 is the value
		/// (read through GetSqlValue, so any SQL type becomes text) and column 1 is the text. With
		/// one column only the text is set, and ListItem then reports the text as its value.
		/// </summary>
		private void AddListItems(SqlDataReader rd, DropDownList pdl, string selectedItem)
		{
			while(rd.Read())
			{
				ListItem li = new ListItem();
				if (rd.FieldCount == 2)
				{
					li.Text  = rd.GetString(1);
					li.Value = rd.GetSqlValue(0).ToString();
				}
				else
					li.Text  = rd.GetString(0);

				// Selection compares against the value, which for one-column sets is the text.
				if (li.Value.Equals(selectedItem))
					li.Selected = true;

				pdl.Items.Add(li);
			}
			
			// An empty result set still leaves one "None" entry, so the list is never blank.
			if (pdl.Items.Count == 0)
				pdl.Items.Add(new ListItem("None"));
		}
		
		/// <summary>
		/// Proc.Create returns null when the name is already used in the application, and that
		/// produces the duplicate-name message. Conversion errors, such as a missing node or type
		/// selection, end in the catch block.
		/// </summary>
		protected void CreateProc(object sender, System.EventArgs e)
		{
			try
			{
				proc = Proc.Create(Convert.ToInt32(Request["ownerId"]),  
								   Convert.ToInt32(Request["appId"]),
								   procName.Text, 
								   Convert.ToInt32(Request["procRow"]),
								   Convert.ToInt32(Request["procCol"]),
								   Convert.ToInt32(nodesPDL.SelectedValue),
								   execTime.Text,
								   Convert.ToInt16(procTypesPDL.SelectedValue),
								   interactive.Checked,
								   terminalId.Text,
								   sourceBuild.Checked);
							
				if (proc != null)
				{
					this.ViewState["proc"] = proc;
						// Adding a process resets a Configured or Ready application in the session
						// to Raw.
						if (Session["appStatus"].Equals("Configured") ||
						Session["appStatus"].Equals("Ready"))
						Session["appStatus"] = "Raw";
					
					Response.Write("<script>top.returnValue=\"true\";</script>");
					result.InnerHtml = "Process <b>" + HttpUtility.HtmlEncode(procName.Text) + "</b>" +
						" was successfully created for application <b>" +
						HttpUtility.HtmlEncode(Request["appName"]) + "</b>.";
					// Switching to edit mode enables the files and delete buttons, which use the
					// new Proc's ids.
					this.ViewState["mode"] = "edit";
					SetViewMode(false);
				}
				else
					result.InnerHtml = "Process <b>" + HttpUtility.HtmlEncode(procName.Text) + "</b>" 
						+ " already exists for application <b>" + HttpUtility.HtmlEncode(Request["appName"]) 
						+ "</b>. Please enter a different process name.";
			}
			catch (Exception ex)
			{
				using (log4net.NDC.Push(""))
					Global.Logger.Error("Error creating new process.", ex);
				result.InnerHtml = "Error creating new process <b>" + HttpUtility.HtmlEncode(procName.Text) + "</b>: " + HttpUtility.HtmlEncode(ex.Message);
			}
		}
		
		/// <summary>
		/// Copies the form into the Proc, saves it and reports the result. proc.Update returning
		/// false leads to the name-conflict message.
		/// </summary>
		protected void UpdateProc(object sender, System.EventArgs e)
		{
			try
			{
				// A source-build change is detected by comparing the checkbox with the build
				// checkbox's visibility. proc.SourceBuild is set before CheckProcStatus so the
				// status is judged by the new rule.
				if (sourceBuild.Checked && !buildBatUploaded.Visible)
				{
					buildBatUploaded.Visible = true;	
					proc.SourceBuild = true;
					CheckProcStatus();
				}
				else if (!sourceBuild.Checked && buildBatUploaded.Visible)
				{
					buildBatUploaded.Visible = false;
					proc.SourceBuild = false;
					CheckProcStatus();
				}

				bool updatedProc	= false;
				proc.ProcName		= procName.Text;
				proc.NodeId			= Convert.ToInt32(nodesPDL.SelectedValue);
				proc.ExecTime		= execTime.Text;
				proc.ProcType		= Convert.ToInt16(procTypesPDL.SelectedValue);
				proc.Interactive	= interactive.Checked;
				proc.SourceBuild	= sourceBuild.Checked;
				proc.TerminalId		= terminalId.Text;
				
				// Syncs the chosen input files by difference: deselected ids are removed and newly
				// selected ids are added, so the list gets no duplicates.
				foreach(ListItem li in inputFilesLB.Items)
				{
					if (proc.ChosenInputFiles.Contains(li.Value) && !li.Selected)
						proc.ChosenInputFiles.Remove(li.Value);
					else if (!proc.ChosenInputFiles.Contains(li.Value) && li.Selected)
						proc.ChosenInputFiles.Add(li.Value);
				}

				updatedProc = proc.Update();	
				// The Proc is stored back even when Update fails, so the edits stay in place for
				// the next postback.
				this.ViewState["proc"] = proc;		
				
				if (updatedProc)
				{
					Response.Write("<script>top.returnValue=\"true\";</script>");
					result.InnerHtml = "Process <b>" + HttpUtility.HtmlEncode(procName.Text) + "</b>" 
						+ " was successfully updated for application <b>"
						+ HttpUtility.HtmlEncode(Request["appName"]) + "</b>.";
				}
				else
					result.InnerHtml = "Process Name could not be updated for process <b>" 
						+ HttpUtility.HtmlEncode(procName.Text) + "</b>. Please enter a different process name.";
			}
			catch (Exception ex)
			{
				using (log4net.NDC.Push(""))
					Global.Logger.Error("Error updating process.", ex);
				result.InnerHtml = "Error updating process <b>" + HttpUtility.HtmlEncode(procName.Text) + "</b>: " + HttpUtility.HtmlEncode(ex.Message);
			}
		}
		
		/// <summary>
		/// Deletes the process, updates the session application status, clears the stored Proc and
		/// closes the window by script.
		/// </summary>
		protected void DeleteProc(object sender, System.EventArgs e)
		{
			try
			{
				proc.Delete();

					// Removing a process can leave every remaining process configured, so a Raw
					// application is promoted when App.IsAppConfigured confirms it.
					if (Session["appStatus"].Equals("Raw") && App.IsAppConfigured(proc.AppId))
					Session["appStatus"] = "Configured";
				else if (Session["appStatus"].Equals("Ready"))
				{
				}

				proc = null;
				this.ViewState.Remove("proc");

				// These scripts run in order: set the dialog result to "true", show the
				// confirmation, then close the window.
				Response.Write("<script>top.returnValue=\"true\";</script>");
				Response.Write("<script>alert( 'Process \"" + HttpUtility.JavaScriptStringEncode(procName.Text)  + "\" was successfully deleted from application \""
					+ HttpUtility.JavaScriptStringEncode(Request["appName"]) + "\".' );</script>");
				Response.Write("<script>window.close();</script>");
			}
			catch (Exception ex)
			{
				using (log4net.NDC.Push(""))
					Global.Logger.Error("Error deleting process.", ex);
				result.InnerHtml = "Error deleting process <b>" + HttpUtility.HtmlEncode(procName.Text) + "</b>: " + HttpUtility.HtmlEncode(ex.Message);
			}
		}
	}
}
