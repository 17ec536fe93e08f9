/*
 * Exposes an agent's process operations as SOAP web methods. Each operation method tags log4net's
 * nested diagnostic context with the caller's address and the ids involved, delegates to
 * AgentProcManager, and logs any exception through Global.Logger. Exceptions become return values,
 * never SOAP faults. Methods typed object[] return null on success and {UtcNow, message} on
 * failure. Methods typed object or DedipAgentWebSvcResult return either the manager's result or an
 * Error built from the exception. The context is cleared in every finally block.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web.Services;
using System.Xml.Serialization;
using log4net;

namespace WebDedip_vASP
{
	[WebService]
	public class DedipAgentWebService : System.Web.Services.WebService
	{
		/// <summary>
		/// Container created only so Dispose has something to release; InitializeComponent here
		/// never fills it.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public DedipAgentWebService()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on explicit disposal, not during finalization.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		#endregion

		// WEB SERVICE METHODS

		[WebMethod]
		public bool Ping()
		{
			// Gives callers a cheap way to check that the agent answers at all.
			return true;
		}

		[WebMethod]
		public object[] TransferInputFiles(int ownerId, int appId, DataSet ds)
		{
			// Stays null when the transfer succeeds, so a null reply means success to the caller.
			object[] ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + ownerId + " :: " + appId);
				AgentProcManager.TransferInputFiles(Context.Request.UserHostAddress, ownerId, appId, ds);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				// The failure travels back as data: the UTC time and the exception message.
				ret = new object[] {DateTime.UtcNow, ex.Message};
			}
			finally
			{
				// The context is tied to the thread, so it is cleared here to keep it from tagging
				// the next request's log lines.
				NDC.Clear();
			}

			return ret;
		}

		[WebMethod]
		public object[] TransferProcFiles(int ownerId, int appId, int procId, DataSet ds, bool procInteractive)
		{
			object[] ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + ownerId + " :: " + appId + " :: " + procId);
				// The manager takes procInteractive before the DataSet, unlike this method's own
				// parameter order.
				AgentProcManager.TransferProcFiles(Context.Request.UserHostAddress, ownerId, appId, procId, procInteractive, ds);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				ret = new object[] {DateTime.UtcNow, ex.Message};
			}
			finally
			{
				NDC.Clear();
			}

			return ret;
		}

		/// <summary>
		/// XmlInclude lets the serializer emit a Mammal where the declared return type is Animal.
		/// </summary>
		[WebMethod]
		[XmlInclude(typeof(Mammal))]
		public Animal GetAnimal()
		{
			return new Mammal();
		}

		[WebMethod]
		public DedipAgentWebSvcResult GetResult()
		{
			return new DedipAgentWebSvcResult();
		}

		/// <summary>
		/// The XmlInclude attributes let the serializer write the derived ProcFilesAndOutput or
		/// Error objects under the base result type.
		/// </summary>
		[WebMethod]
		[XmlInclude(typeof(ProcFilesAndOutput)), XmlInclude(typeof(Error))]
		public DedipAgentWebSvcResult CompileSourceFiles(int procId)
		{
			DedipAgentWebSvcResult result = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				result = AgentProcManager.CompileProcFiles(Context.Request.UserHostAddress, procId);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				// The Error carries the full exception, not just its message as in the object[]
				// replies.
				result = new Error(DateTime.UtcNow, ex);
			}
			finally
			{
				NDC.Clear();
			}

			return result;
		}

		/// <summary>
		/// The return type is object, so the XmlInclude list names the types the serializer may
		/// write for it.
		/// </summary>
		[WebMethod]
		[XmlInclude(typeof(ProcFilesAndOutput)), XmlInclude(typeof(Error))]
		public object RunProc(int procId, bool forwardOutputFiles)
		{
			object ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				// Unlike the other calls, the caller's address is passed last here.
				ret = AgentProcManager.RunProc(procId, forwardOutputFiles, Context.Request.UserHostAddress);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				ret = new Error(DateTime.UtcNow, ex);
			}
			finally
			{
				NDC.Clear();
			}

			return ret;
		}

		[WebMethod]
		public object[] ForwardOutputFiles(int procId, string destNodePath, DataSet intermediateFilesDS)
		{
			object[] ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				AgentProcManager.ForwardOutputFiles(Context.Request.UserHostAddress, procId, destNodePath, intermediateFilesDS);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				ret = new object[] {DateTime.UtcNow, ex.Message};
			}
			finally
			{
				NDC.Clear();
			}

			return ret;
		}

		[WebMethod]
		public object[] GetProcOutput(int procId, bool getErrors)
		{
			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				// On success, the array's shape comes from the manager, not from the
				// null-on-success convention of the other object[] methods.
				return AgentProcManager.GetProcOutput(Context.Request.UserHostAddress, procId, getErrors);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				return new object[] {DateTime.UtcNow, ex.Message};
			}
			finally
			{
				NDC.Clear();
			}
		}

		[WebMethod]
		[XmlInclude(typeof(ProcFilesAndOutput)), XmlInclude(typeof(Error))]
		public object GetProcFilesAndOutput(int procId, bool buildOutput)
		{
			object ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				// buildOutput is passed through as is; the manager decides what it changes.
				ret = AgentProcManager.GetProcFilesAndOutput(Context.Request.UserHostAddress, procId, buildOutput);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				ret = new Error(DateTime.UtcNow, ex);
			}
			finally
			{
				NDC.Clear();
			}

			return ret;
		}

		[WebMethod]
		public object[] SuspendProc(int procId)
		{
			object[] ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				// SuspendProc, ResumeProc and AbortProc share one shape and return null when the
				// manager call does not throw.
				AgentProcManager.SuspendProc(Context.Request.UserHostAddress, procId);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				ret = new object[] {DateTime.UtcNow, ex.Message};
			}
			finally
			{
				NDC.Clear();
			}

			return ret;
		}

		[WebMethod]
		public object[] ResumeProc(int procId)
		{
			object[] ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				AgentProcManager.ResumeProc(Context.Request.UserHostAddress, procId);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				ret = new object[] {DateTime.UtcNow, ex.Message};
			}
			finally
			{
				NDC.Clear();
			}

			return ret;
		}

		[WebMethod]
		public object[] AbortProc(int procId)
		{
			object[] ret = null;

			try
			{
				NDC.Push(Context.Request.UserHostAddress + " :: " + procId);
				AgentProcManager.AbortProc(Context.Request.UserHostAddress, procId);
			}
			catch (Exception ex)
			{
				Global.Logger.Error("", ex);
				ret = new object[] {DateTime.UtcNow, ex.Message};
			}
			finally
			{
				NDC.Clear();
			}

			return ret;
		}
	}
}
