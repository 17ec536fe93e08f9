using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace WebDedip_vASP {
	public class DialogBoxFrame : System.Web.UI.Page {
		
		private void Page_Load(object sender, System.EventArgs e) {
			
		}

		/// <summary>
		/// Turns the first '#' into '?' and every later '#' into '&amp;'. For example,
		/// "a.aspx#x=1#y=2" becomes "a.aspx?x=1&amp;y=2". The input must contain a '#', otherwise
		/// Substring is given -1 and throws.
		/// </summary>
		protected string DecodeUrl( string encodedUrl ) {
			
			int pos = encodedUrl.IndexOf( '#' );
			encodedUrl = encodedUrl.Substring( 0, pos ) + "?" + encodedUrl.Substring( pos + 1 );
			return encodedUrl.Replace( "#", "&" );
			
		}

		#region Web Form Designer generated code

		override protected void OnInit(EventArgs e) {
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
		private void InitializeComponent() {    
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion
	}
}
