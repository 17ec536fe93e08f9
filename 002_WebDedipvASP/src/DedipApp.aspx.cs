/*
 * Drives the dialog for creating, editing or viewing one application and for starting its build or
 * run. The mode comes from the query string on the first request and, together with the App
 * object, is carried across postbacks in ViewState. On every request Page_Load wires the
 * create/update and build/run handlers from them, and SetViewMode sets captions, enabled states
 * and pop-up links to match. Page_Load sets top.returnValue to "false" on first load, and handlers
 * write a script setting it to "true" when the opener should refresh. Session["appStatus"] records
 * the status seen on load, which CheckAppStatus compares with the App's own.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using log4net;

namespace WebDedip_vASP
{
	public class DedipApp : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.TextBox description;
		protected System.Web.UI.WebControls.TextBox appName;
		protected System.Web.UI.WebControls.Button createEditBtn;
		protected System.Web.UI.WebControls.Button deleteBtn;
		protected System.Web.UI.WebControls.Button buildRunBtn;
		protected System.Web.UI.WebControls.Button procsBtn;
		protected System.Web.UI.HtmlControls.HtmlInputButton closeBtn;
		protected System.Web.UI.HtmlControls.HtmlInputButton inputFilesBtn;
		protected System.Web.UI.HtmlControls.HtmlGenericControl result;
		protected System.Web.UI.WebControls.TextBox counter;
        protected System.Web.UI.WebControls.CheckBox samd;

        /// <summary>
        /// Restored from ViewState on each postback, so App must be serializable; it is null in
        /// create mode until CreateApp succeeds.
        /// </summary>
        protected App app;

		/// <summary>
		/// Same escaping as the button grid page: prepares a value for a single-quoted JavaScript
		/// string in an attribute or script block, and turns null into an empty string.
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
			Response.Cache.SetCacheability( HttpCacheability.NoCache );

			if( !Page.IsPostBack )
			{
				// Defaults the dialog's return value to false, so the opener refreshes only if a
				// later handler sets it to true.
				Response.Write( "<script>top.returnValue=\"false\";</script>" );
				deleteBtn.Attributes.Add( "onclick", "return confirm( 'Are you sure you want to delete this application?' );" );
				// Kept in ViewState because handlers change it later: CreateApp switches to edit,
				// and BuildApp and RunApp switch to view.
				this.ViewState[ "mode" ] = Request[ "mode" ];
				SetViewMode( true );
			}
			else
				app = ((App)this.ViewState[ "app" ]);

            // Handlers are attached on every request because event subscriptions are not kept
            // between requests. Page_Load runs before postback events are raised, so the handler
            // attached here still fires for the current click.
            switch (this.ViewState["mode"].ToString())
            {
                case "create":
                    createEditBtn.Click += new EventHandler(CreateApp);
                    break;
                case "edit":
                    createEditBtn.Click += new EventHandler(UpdateApp);

                    // The same button builds a Configured app and runs a Ready or Normal Build
                    // app; any other status gets no handler.
                    if (app.AppStatus.Equals("Configured"))
                        buildRunBtn.Click += new EventHandler(BuildApp);
                    else if (app.AppStatus.Equals("Ready") || app.AppStatus.Equals("Normal Build"))
                        buildRunBtn.Click += new EventHandler(RunApp);
                    break;
            }
		}

		/// <summary>
		/// firstCall is true only on the first request, when the App must be built from the query
		/// string; later calls reuse the current app. Any mode other than create or edit is treated
		/// as a read-only view.
		/// </summary>
		private void SetViewMode( bool firstCall )
		{
            switch (this.ViewState["mode"].ToString())
            {
                // No App exists yet, so every control that needs one is disabled.
                case "create":
                    counter.Text = "N/A";
		        	createEditBtn.Text = "Create App";
                    buildRunBtn.Text = "Build App";
                    deleteBtn.Enabled = false;
                    buildRunBtn.Enabled = false;
                    inputFilesBtn.Disabled = true;
                    procsBtn.Enabled = false;
                    break;
                case "edit":
                    if (firstCall)
                    {
                        InitApp();
                        // Only edit mode stores the loaded App in ViewState.
                        this.ViewState["app"] = app;
                    }

                    if (app.AppStatus.Equals("Configured"))
                        buildRunBtn.Text = "Build App";
                    else if (app.AppStatus.Equals("Ready") || app.AppStatus.Equals("Normal Build"))
                        buildRunBtn.Text = "Run App";
                    else
                        buildRunBtn.Enabled = false;

                    // The app name is escaped for the script call, while the numeric ids are
                    // written directly.
                    inputFilesBtn.Attributes.Add("onclick", "inputFilesPopUp('edit','" + JsEncode(appName.Text)
                        + "','" + app.OwnerId + "','" + app.AppId + "')");

                    procsBtn.Attributes.Add("onclick", "appDetailPopUp('edit','" + app.OwnerId + "','" +
                        app.AppId + "','" + JsEncode(appName.Text) + "','" + app.Counter + "','" + app.NumRowsBtnMatrix
                        + "')");

                    closeBtn.Value = "Close";
                    createEditBtn.Text = "Update App";
                    inputFilesBtn.Disabled = false;
                    deleteBtn.Enabled = true;
                    procsBtn.Enabled = true;
                    break;
                default:
                    {
                        if (firstCall)
                            InitApp();

                        if (app.AppStatus.Equals("Configured"))
                            buildRunBtn.Text = "Build App";
                        else if (app.AppStatus.Equals("Ready") || app.AppStatus.Equals("Normal Build"))
                            buildRunBtn.Text = "Run App";
                        else
                            buildRunBtn.Enabled = false;

                        inputFilesBtn.Attributes.Add("onclick", "inputFilesPopUp('view','" + JsEncode(appName.Text) + "','" +
                            app.OwnerId + "','" + app.AppId + "')");

                        // In view mode the process grid is offered only once the app has left the
                        // Raw status.
                        if (!app.AppStatus.Equals("Raw"))
                        {
                            procsBtn.Attributes.Add("onclick", "appDetailPopUp('view','" + app.OwnerId + "','" +
                                app.AppId + "','" + JsEncode(appName.Text) + "','" + app.Counter + "','" + app.NumRowsBtnMatrix + "')");
                        }
                        else
                            procsBtn.Enabled = false;

                        // Disable textboxes in view mode
                        appName.Enabled = false;
                        description.Enabled = false;
                        samd.Enabled = false;

                        // Every action button is disabled here, whatever caption the status check
                        // above chose.
                        createEditBtn.Enabled = false;
                        deleteBtn.Enabled = false;
                        buildRunBtn.Enabled = false;
                        createEditBtn.Text = "Update App";
                        closeBtn.Value = "Close";
                        break;
                    }
            }
		}

		/// <summary>
		/// Builds the App from the ownerId, appId, appName, samd and counter query values and
		/// copies its fields into the form. Convert turns missing values into 0 or false.
		/// </summary>
		private void InitApp()
		{
			app = new App( Convert.ToInt32(Request[ "ownerId"]), Convert.ToInt32(Request[ "appId"] ), Request[ "appName"], Convert.ToBoolean(Request["samd"]),
                Convert.ToInt32( Request[ "counter"] ) );

			appName.Text = app.AppName;
			description.Text = app.Description;
            samd.Checked = app.SAMD;
			counter.Text = app.Counter.ToString();
			// Remembers the status at load time for CheckAppStatus.
			Session[ "appStatus" ] = app.AppStatus;
		}

		protected void CreateApp( object sender, System.EventArgs e )
		{
			try
			{
				// A null result means the name is already taken; the owner is the logged-in user
				// held in Session.
				app = App.Create( (int)Session[ "userId" ], appName.Text, description.Text, samd.Checked );

				// Verify that app was successfully created
				if( app != null )
				{
					counter.Text = "0";
					this.ViewState[ "app" ] = app;
					// Send value of true to parent window for page refresh
					Response.Write( "<script>top.returnValue=\"true\";</script>" );
					result.InnerHtml = "Application <b>" +HttpUtility.HtmlEncode( appName.Text ) +"</b> was successfully created!";
					// Switching to edit and calling SetViewMode(false) enables the edit controls
					// without reloading the App from the query string.
					this.ViewState[ "mode" ] = "edit";
					Session[ "appStatus" ] = app.AppStatus;
					SetViewMode( false );
					createEditBtn.Click += new EventHandler( UpdateApp );
				}
				else
					result.InnerHtml = "An application named <b>" +HttpUtility.HtmlEncode( appName.Text ) +"</b> already exists. Please choose a" +
						" different application name.";
			}
		    catch( Exception ex )
		    {
                using (log4net.NDC.Push(""))
                {
                    Global.Logger.Error("Error creating application.", ex);
                }

		    	// The exception is logged in full before its message is shown in the result area.
		    	result.InnerHtml = "Error creating application <b>" +HttpUtility.HtmlEncode( appName.Text ) +"</b>: " +ex.Message;
		    }
		}

		protected void CheckAppStatus( object sender, System.EventArgs e )
		{
			// Brings the App's status in line with the Session copy when the two differ between
			// Raw and Configured. Going back to Raw disables the build button; going forward to
			// Configured enables it and attaches BuildApp.
			if( app.AppStatus.Equals( "Configured" ) && ((string)Session[ "appStatus" ]).Equals( "Raw" ) )
            {
                app.UpdateAppStatus((string)Session["appStatus"]);
                buildRunBtn.Text = "Build / Run";
                buildRunBtn.Enabled = false;
            }
            else if (app.AppStatus.Equals("Raw") && ((string)Session["appStatus"]).Equals("Configured"))
            {
                app.UpdateAppStatus((string)Session["appStatus"]);
                buildRunBtn.Enabled = true;
                buildRunBtn.Text = "Build App";
                buildRunBtn.Click += new EventHandler(BuildApp);
            }
		}

		protected void UpdateApp( object sender, System.EventArgs e )
		{
			try
			{
				bool appUpdated = false;

				app.AppName = appName.Text;
				app.Description = description.Text;
                app.SAMD = samd.Checked;
				// Update returns false when the new name cannot be used. ViewState is saved either
				// way, so the edited fields persist across postbacks.
				appUpdated = app.Update();

                this.ViewState["app"] = app;

				// Verify that app was successfully updated
				if( appUpdated )
				{
					// The opener is told to refresh only when the name differs from the one the
					// dialog was opened with, e.g. after renaming Alpha to Beta.
					if( !Request[ "appName" ].Equals( app.AppName ) )
						Response.Write( "<script>top.returnValue=\"true\";</script>" );

					result.InnerHtml = "Application <b>" +HttpUtility.HtmlEncode( appName.Text ) +"</b> was successfully updated.";
				}
				else
					result.InnerHtml = "Application Name could not be updated for application <b>" +HttpUtility.HtmlEncode( appName.Text ) +"</b>." +
						" Please enter a different application name or click the CANCEL button to discard any changes made" +
						" to the Application's Name.";
			}
			catch( Exception ex )
			{
                using (log4net.NDC.Push(""))
                {
                    Global.Logger.Error("Error updating application.", ex);
                }

				result.InnerHtml = "Error updating application <b>" +HttpUtility.HtmlEncode( appName.Text ) +"</b>: " +ex.Message;
			}
		}

		protected void DeleteApp( object sender, System.EventArgs e )
		{
			try
			{
				// Once Delete returns, the App is dropped from the page and from ViewState. Three
				// scripts then refresh the opener, show an alert with the escaped name and close
				// the dialog; on failure the error is shown in place.
				app.Delete();

                app = null;

				this.ViewState.Remove( "app" );

				// Send value of true to parent window for page refresh
				Response.Write( "<script>top.returnValue=\"true\";</script>" );
				// Open confirmation window for application deletion
				Response.Write( "<script>alert( 'Application \"" +JsEncode( appName.Text ) +"\" was successfully deleted.' );</script>" );
				// Close this window
				Response.Write( "<script>window.close();</script>" );
			}
		    catch( Exception ex )
		    {
                using (log4net.NDC.Push(""))
                {
                    Global.Logger.Error("Error deleting application.", ex);
                }

		    	result.InnerHtml = "Error deleting application <b>" +HttpUtility.HtmlEncode( appName.Text ) +"</b>: " +ex.Message;
		    }
		}

        protected void BuildApp( object sender, System.EventArgs e )
        {
            try
            {
                // Once the build starts, the mode becomes view and the local status becomes
                // Building, so SetViewMode(false) leaves every action button disabled.
                AppManager.BuildApp(app.OwnerId, app.AppId);
                // Send value of true to parent window for refresh
                Response.Write("<script>top.returnValue=\"true\";</script>");
                this.ViewState["mode"] = "view";
                app.AppStatus = "Building";
                SetViewMode(false);
                result.InnerHtml = "Application build was successfully started. You may view build details for this application using the OperatorConsole window.";
            }
            catch (Exception ex)
            {
                using (log4net.NDC.Push(""))
                {
                    Global.Logger.Error("Error occurred while starting application build.", ex);
                }

                result.InnerHtml = "Error occurred while starting application build: " + ex.Message;
            }
        }

        protected void RunApp( object sender, System.EventArgs e )
        {
            try
            {
                // Follows the same steps as BuildApp, with the status set to Running.
                AppManager.RunApp(app.OwnerId, app.AppId);
                // Send value of true to parent window for refresh
                Response.Write("<script>top.returnValue=\"true\";</script>");
                this.ViewState["mode"] = "view";
                app.AppStatus = "Running";
                SetViewMode(false);
                result.InnerHtml = "Application was successfully started. Use the OperatorConsole window to Suspend, Abort or Restart the application, as well view its progress.";
            }
            catch (Exception ex)
            {
                using (log4net.NDC.Push(""))
                {
                    Global.Logger.Error("Error occurred while starting application.", ex);
                }

                result.InnerHtml = "Error occurred while starting application: " + ex.Message;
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
