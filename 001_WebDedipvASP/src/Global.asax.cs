/*
 * Starts log4net, builds this agent's data folder from the registry and the site's folder name,
 * and exposes both statically. It logs and clears unhandled request errors.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using log4net;
using log4net.Config;
using log4net.Core;
using Microsoft.Win32;

namespace WebDedip_vASP
{
	public class Global : System.Web.HttpApplication
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Global));

		private static string dedipAgentPath = null;
		public static string DedipAgentPath
		{
			get
			{
				return dedipAgentPath;
			}
		}

		public static ILog Logger
		{
			get
			{
				return log;
			}
		}

		private System.ComponentModel.IContainer components = null;

		public Global()
		{
			InitializeComponent();
		}

		protected void Application_Start(Object sender, EventArgs e)
		{
			XmlConfigurator.Configure();

			// MapPath("~") is the site's physical root, and the text after its last backslash is
			// the site folder name. For example, a registry Path of C:\WebDedip and a root of
			// C:\inetpub\Agent1 give C:\WebDedip\Data\DedipAgents\Agent1.
			using (RegistryKey webDedipKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WebDedip"))
				dedipAgentPath = webDedipKey.GetValue("Path") + @"\Data\DedipAgents\" + Server.MapPath("~").Substring(Server.MapPath("~").LastIndexOf("\\") + 1);

			log.Info("DedipAgent started.");
		}

		protected void Application_End(Object sender, EventArgs e)
		{
			log.Warn("DedipAgent shutting down.");
			// Shutdown flushes and closes the appenders so the closing warning is written.
			LogManager.Shutdown();
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_Error(Object sender, EventArgs e)
		{
			// GetBaseException logs the innermost cause rather than the HTTP wrapper exception.
			log.Error("Unhandled Exception.", Server.GetLastError().GetBaseException());
			Server.ClearError();
			Server.Execute("");
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
