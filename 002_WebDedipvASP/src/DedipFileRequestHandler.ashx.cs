using System;
using System.Web;
using System.Web.SessionState;
using log4net;

namespace WebDedip_vASP
{
	/// <summary>
	/// The Dnld and Del links of DedipFiles.aspx (action=download, action=delete) and dedipFilePopUp
	/// (action=view: the content shown in the browser window).
	/// </summary>
	public class DedipFileRequestHandler : IHttpHandler, IRequiresSessionState
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			if (context.Request["action"] == "delete")
				DeleteFile(context);
			else
				DownloadFile(context);
		}

		// Sends the file's content, as an attachment or (view) to be shown in the window
		private void DownloadFile(HttpContext context)
		{
			HttpRequest request = context.Request;
			HttpResponse response = context.Response;

			try
			{
				byte[] fileContent = DedipFileManager.DownloadFile(Convert.ToInt32(request["ownerId"]), Convert.ToInt32(request["appId"]),
					Convert.ToInt32(request["procId"]), request["dsName"], Convert.ToInt32(request["file_Id"]));

				if (fileContent == null)
				{
					response.StatusCode = 404;
					return;
				}

				response.ContentType = (request["contentType"] == null || request["contentType"] == "") ? "application/octet-stream" : request["contentType"];
				response.AddHeader("Content-Disposition", ((request["action"] == "view") ? "inline" : "attachment") +
					"; filename=\"" + request["fileName"].Replace("\"", "") + "\"");
				response.BinaryWrite(fileContent);
			}
			catch (Exception ex)
			{
				using (NDC.Push(""))
				{
					Global.Logger.Error("Error downloading file.", ex);
				}

				response.StatusCode = 500;
				response.Write(HttpUtility.HtmlEncode("Error downloading file " + request["fileName"] + ": " + ex.Message));
			}
		}

		// Removes the file, then returns to the files page the Del link was on (with errorMsg when it failed)
		private void DeleteFile(HttpContext context)
		{
			HttpRequest request = context.Request;
			string fileName = request["fileName"];
			string errorMsg = "";

			try
			{
				int ownerId = Convert.ToInt32(request["ownerId"]);

				// Only a file that is in this app's (or proc's) data file
				if (!DedipFileManager.DeleteFile(ownerId, Convert.ToInt32(request["appId"]),
					Convert.ToInt32(request["procId"]), request["dsName"], Convert.ToInt32(request["file_Id"])))
					errorMsg = "File " + fileName + " could not be found.";
				else if (fileName == "build.bat")
					context.Session["buildBatStatus"] = "D";  // build.bat was deleted
				else if (fileName == "run.bat")
					context.Session["runBatStatus"] = "D";  // run.bat was deleted
			}
			catch (Exception ex)
			{
				using (NDC.Push(""))
				{
					Global.Logger.Error("Error deleting file.", ex);
				}

				errorMsg = "Error deleting file " + fileName + ": " + ex.Message;
			}

			string url = "DedipFiles.aspx?";
			foreach (string name in new string[] { "ownerId", "appId", "procId", "typeFiles", "mode", "appName", "procName" })
				url += name + "=" + HttpUtility.UrlEncode(request[name]) + "&";
			if (errorMsg != "")
				url += "errorMsg=" + HttpUtility.UrlEncode(errorMsg);
			context.Response.Redirect(url.TrimEnd('&'), false);
		}
	}
}
