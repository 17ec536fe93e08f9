using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using Microsoft.Web.UI.WebControls;

namespace WebDedip_vASP
{
	public class AppDetail : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.TextBox numCols;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// No caching, so going back in the browser fetches the page again.
			Response.Cache.SetCacheability(HttpCacheability.NoCache);

			// The default is set only on first load, so a value the user typed survives postbacks.
			if(!Page.IsPostBack)
				numCols.Text = ConfigurationSettings.AppSettings["defaultNumCols"];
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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}

		#endregion
	}
}
