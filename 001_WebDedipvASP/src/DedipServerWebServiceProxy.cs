/*
 * Targets the generated server proxy at a chosen host and keeps its latest outgoing request so the
 * call can be aborted later.
 */
using System;
using System.Net;
using WebDedip_vASP.DedipServerWebService;

namespace WebDedip_vASP
{
	public class DedipServerWebServiceProxy : DedipServerWebService.DedipServerWebService
	{
		private WebRequest webRequest;

		public DedipServerWebServiceProxy(string serverHostAddress)
		{
			// reset the URL to point at the given server host
			this.Url = "http://" + serverHostAddress + "/" + "DedipServer" + "/DedipServerWebService.asmx";
		}

		protected override WebRequest GetWebRequest(Uri uri)
		{
			// Only the latest request is kept, so an abort acts on the most recent call.
			webRequest = base.GetWebRequest(uri);
			return webRequest;
		}

		public void AbortWebRequest()
		{
			if (webRequest != null)
			{
				webRequest.Abort();
			}
		}
	}
}
