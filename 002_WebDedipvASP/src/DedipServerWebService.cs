using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Threading;

namespace WebDedip_vASP
{
	public class DedipServerWebService : System.Web.Services.WebService
	{
		private System.Threading.ManualResetEvent manualEvent;
		#region Service Component Designer generated code
		
		private System.ComponentModel.IContainer components = null;
		
		public DedipServerWebService()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}
		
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
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		
		#endregion

		/// <summary>
		/// Called by client to check if connection to server is OK
		/// </summary>
		[WebMethod]
		public bool Ping()
		{
			return true;
		}

		[WebMethod]
		public object[] GetProcInfo( int procId )
		{			
			Proc proc = AppManager.GetProc( -1, procId );
			
			// Clients read this array by position: 0 is the owner, 1 the app, 2 the interactive
			// flag.
			return new object[3] { proc.OwnerId, proc.AppId, proc.Interactive };
		}

		[WebMethod]
		public byte[] TransferInputRequest( DateTime timeoutDate, int appId, int procId, byte[] inputRequestContent )
		{
			// Get wait object (its timeout is set by the client's timeout date)
			byte[] inputValuesContent = null;
			Proc proc = AppManager.GetProc( appId , procId );
			string procPath = Global.DedipServerPath + "\\" + proc.OwnerId + "\\" + appId + "\\Processes\\" + procId;
			string procIVPath = procPath + "\\InputValues.xml";
			
			// Send input request file to server
			FileStream fs = File.Create( procPath + "\\InputRequest.xml", 1024 );
			fs.Write( inputRequestContent, 0 , inputRequestContent.Length );
			fs.Close();
			fs = null;
			
			// 'Arm' input values file watcher
			File.Create( procIVPath ).Close();
			System.IO.FileSystemWatcher fsw = new System.IO.FileSystemWatcher( Path.GetDirectoryName( procIVPath ), Path.GetFileName( procIVPath ) );
			fsw.InternalBufferSize = 4;
			fsw.NotifyFilter = System.IO.NotifyFilters.LastWrite;
			fsw.Changed += new System.IO.FileSystemEventHandler(OnIVChanged);
			
			// Milliseconds left until the client's deadline, compared in UTC. A deadline 30 s
			// ahead gives 30000. If the deadline has already passed, the method never waits and
			// returns null.
			int timeout = (int) ( timeoutDate.ToUniversalTime() - DateTime.UtcNow ).TotalMilliseconds;

			if( timeout > 0 )
			{
				// The event must exist before the watcher is enabled, because OnIVChanged calls
				// Set on it.
				manualEvent = new ManualResetEvent( false );
				fsw.EnableRaisingEvents = true;
				
				// Notify clients of input request
				proc.IR_TimeoutDate = timeoutDate.ToUniversalTime();
				proc.InputRequest = true;
				
				// Returns true when OnIVChanged signalled, and false when the timeout ran out
				// first.
				bool fileChanged = manualEvent.WaitOne( timeout , false );
				
				// Stop raising events before the file is read, so further writes cannot signal
				// again.
				fsw.EnableRaisingEvents = false;
				
				if( !fileChanged )
				{
					// Clean files
					proc.InputRequest = false;
					File.Delete( procPath + "\\InputRequest.xml" );

					if( File.Exists( procPath + "\\InputRequest_VE.txt" ) )
						File.Delete( procPath + "\\InputRequest_VE.txt" );
				}
				else
				{
					// return input values content (the page that wrote them may not have closed the file yet)
					fs = new FileStream( procIVPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
					inputValuesContent = new byte[ fs.Length ];
					fs.Read( inputValuesContent , 0 , ( int ) fs.Length );
					fs.Close();
					fs = null;
				}
			}
			fsw.Dispose();

			return inputValuesContent;
		}

		/// <summary>
		/// Raised on a watcher thread. It only wakes the request waiting in TransferInputRequest.
		/// </summary>
		private void OnIVChanged( object source, FileSystemEventArgs e )
		{
			this.manualEvent.Set();
		}
	}
}
