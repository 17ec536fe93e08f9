using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using log4net;

namespace WebDedip_vASP
{
	/// <summary>
	/// Summary description for ProcOutputRequest.
	/// </summary>
	public class ProcOutputRequest : Page
	{
		protected TextBox output; 
		protected HtmlInputButton closeBtn;
		protected HtmlGenericControl result;
		
		#region Page_Load Method
		
		private void Page_Load(object sender, EventArgs e)
		{
			// Don't Cache the web page - it should always be prestine...
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
				
			// On first pass...
			if (!Page.IsPostBack)
			{
				// Output is fetched only on the first request; a postback does not ask the agent
				// again.
				GetOutput();
			}
		}
		#endregion

		private void GetOutput() 
		{
			// The nodeId query value picks which agent answers; a missing or non-numeric value
			// throws here, outside the try block.
			DedipAgentWebServiceProxy agent = DedipAgentWebServiceManager.GetDedipAgentWebService(Convert.ToInt32(Request["nodeId"]));
			
			IAsyncResult asyncResult = agent.BeginGetProcOutput( Convert.ToInt32(Request["procId"]),Convert.ToBoolean(Request["getErrors"]), null, null);
			
			try 
			{
				// wait for the delegate to finish for configured time
				asyncResult.AsyncWaitHandle.WaitOne( Convert.ToInt32( ConfigurationSettings.AppSettings["procOutputRequestTimeOut"]), false );
				

				// WaitOne returns false on timeout and the call keeps running, so it is aborted
				// before reporting.
				if ( !asyncResult.IsCompleted ) 
				{
					((System.Web.Services.Protocols.WebClientAsyncResult) asyncResult).Abort();
					this.result.InnerText = "The agent did not answer in time.";
				} 
				else 
				{
					object[] response = agent.EndGetProcOutput( asyncResult );
				
					// A one-element response holds the output text; otherwise the second element
					// is taken to be the Exception.
					if (response.Length == 1)
						output.Text = (string)response[0];
					else
						this.result.InnerText = ((Exception)response[1]).Message;
				}
			} 
			catch (System.Net.WebException e) 
			{
				// Only network failures are logged here; the page then shows neither output nor a
				// message.
				using(log4net.NDC.Push(""))
				{
					Global.Logger.Error("",e);
				}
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
			this.Load +=new EventHandler(Page_Load);
		}
		#endregion
	}
}
