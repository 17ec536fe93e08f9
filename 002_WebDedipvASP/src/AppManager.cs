using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Xml.Serialization;
using System.Web.SessionState;

namespace WebDedip_vASP
{
	/// <summary>
	/// Keeps apps in memory by app id while they build or run, so pages and agent callbacks reach
	/// the same App instance and its counters.
	/// </summary>
	public sealed class AppManager //Singleton class
	{
		private static readonly AppManager instance = new AppManager();

		private static HybridDictionary activeApps;
		private int numBuildingApps;
		private int numReadyApps;
		private int numRunningApps;
		private int numSuspendedApps;
		private int numAppsCompletedNormally;
		private int numAppsCompletedAbnormally;

		/// <summary>
		/// The empty static constructor makes the type initializer run at first use of the class.
		/// That initializer creates the instance, and with it activeApps.
		/// </summary>
		static AppManager()
		{
		}

		private AppManager() 
		{ 
			activeApps = new HybridDictionary();
		}

		public static AppManager GetInstance() 
		{ 
			return instance;
		}

		//Returns true if there are apps that are either building or running.
		public static bool UserAppsBR(ArrayList dirIds)
		{ 
			App app;
			ArrayList ids = new ArrayList();

			lock(activeApps)
			{
				foreach(DictionaryEntry apps in activeApps)
				{
					app = (App) apps.Value;
					if(dirIds.Contains(app.OwnerId))
						if(app.AppStatus.Equals("Configured") || app.AppStatus.Equals("Ready") || app.AppStatus.Equals("Normal Completion")
							|| app.AppStatus.Equals("Abnormal Completion") || app.AppStatus.Equals("Normal Build") || app.AppStatus.Equals("Abnormal Build"))
							ids.Add(app.AppId);
						else
							return true;
				}

				//Remove configured, ready and finished apps from the active app manager
				foreach(int id in ids)
					activeApps.Remove(id);
			}

			return false;
		}

		public static void BuildApp(int owner, int appId)
		{
			// An App already held is reused, so its in-memory counters and errors carry over.
			lock(activeApps)
				if(!activeApps.Contains(appId))
					activeApps.Add(appId, new App(owner,appId,true));

			// Build runs on its own thread so the request returns immediately.
			Thread oThread = new Thread(new ThreadStart(((App)activeApps[appId]).Build));
			oThread.Start();
		}

		public static void RunApp(int owner, int appId)
		{
			//Get the app from DB to the Hamster. The boolean false specifies that it is not building the whole app but only a proc.
			lock(activeApps)
				if(!activeApps.Contains(appId))
					activeApps.Add(appId, new App(owner,appId,false));

			Thread oThread = new Thread(new ThreadStart(((App)activeApps[appId]).Run));
			oThread.Start();
		}

		public static void SuspendApp(int appId)
		{
			// Ids that are not active are ignored without notice.
			if(activeApps.Contains(appId))
			{
				Thread oThread = new Thread(new ThreadStart(((App) activeApps[appId]).Suspend));
				oThread.Start();
			}
		}

		public static void ResumeApp(int appId) 
		{
			if(activeApps.Contains(appId))
			{
				Thread oThread = new Thread(new ThreadStart(((App) activeApps[appId]).Resume));
				oThread.Start();
			}
		}

		public static void AbortApp(int appId)
		{
			if(activeApps.Contains(appId))
			{
				Thread oThread = new Thread(new ThreadStart(((App) activeApps[appId]).Abort));
				oThread.Start();
			}
		}

		public static void RestartApp(int appId)
		{
			if(activeApps.Contains(appId))
			{
				Thread oThread = new Thread(new ThreadStart(((App) activeApps[appId]).Restart));
				oThread.Start();
			}
		}

		//Called from the operator console. The owner's apps that build or run, and those done while the owner is logged in.
		public static ArrayList GetOwnerApps(int owner)
		{
			ArrayList apps = new ArrayList();
			lock(activeApps)
				foreach(DictionaryEntry a in activeApps)
					if(((App) a.Value).OwnerId == owner)
						apps.Add(a.Value);
			return apps;
		}

		//Called from the Get handler in asp file 
		public static App GetApp(int appId)
		{			
			if(activeApps.Contains(appId))
				return (App) activeApps[appId];
			else
				return null;
		}

		//Called from various methods in Hamster. Gets the proc from the app.
		public static Proc GetProc(int appId, int procId)
		{
			Proc p = null;

			// -1 means the caller lacks the app id, so it is looked up from the proc id.
			if(appId == -1) //Called from RunChildProcs where appId is not known
			{
				using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
				{
					using(SqlCommand cmd = new SqlCommand("GetAppId",con))
					{
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.Parameters.Add("@procId",SqlDbType.Int).Value = procId;
						cmd.Parameters.Add("@appId",SqlDbType.Int).Direction = ParameterDirection.Output;
						
						con.Open();
						cmd.ExecuteNonQuery();							
						appId = (int) cmd.Parameters["@appId"].Value;
					}
				}
			}

			if(activeApps.Contains(appId))
				p = ((App) activeApps[appId]).GetProc(procId);
			
			return p;
		}

		//Remove if active app and the user is not logged in. Users that are logged in will capture the status messages from the receipt thread
		//eventually when they login.
		public static void RemoveActiveApp(int owner, int appId)
		{
			if(!DedipUserManager.IsUserLoggedIn(owner))
				lock(activeApps)
					activeApps.Remove(appId);
		}

		/// <summary>
		/// Ids are collected first and removed afterwards, because the dictionary cannot change
		/// during enumeration.
		/// </summary>
		public static void RemoveReadyActiveApps(int owner)
		{
			App app;
			ArrayList ids = new ArrayList();
			lock(activeApps)
			{
				foreach(DictionaryEntry a in activeApps)
				{
					app = (App) a.Value;
					if(app.OwnerId == owner && app.AppStatus.Equals("Ready"))
						ids.Add(a.Key);
				}

				foreach(int id in ids)
					activeApps.Remove(id);
			}
		}
	}
}
