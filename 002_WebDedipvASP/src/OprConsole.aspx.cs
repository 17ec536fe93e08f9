using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace WebDedip_vASP
{
	public class OprConsole : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.Button alertsBtn;
		protected Microsoft.Web.UI.WebControls.TabStrip tabStrip;
		protected Microsoft.Web.UI.WebControls.MultiPage multipage;
		protected System.Web.UI.WebControls.Button refreshBtn;
		protected System.Web.UI.WebControls.DataGrid appsDataGrid;
		protected System.Web.UI.WebControls.DataGrid procsDataGrid;
		protected System.Web.UI.WebControls.TextBox refreshTimeTxtBox;

		#region Web Form Designer generated code
		protected override void OnInit( EventArgs e )
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit( e );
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

		private void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
