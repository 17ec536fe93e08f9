using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using System.Text;
using log4net;

namespace WebDedip_vASP
{
	/// <summary>
	/// Holds one application's database row, its processes keyed by proc id, and the persisted
	/// build phase that lets Build pick up where it stopped.
	/// </summary>
	[Serializable]
	public class App 
	{
		private string appName;	
		private string appStatus;
		private int appId;
		private string description;
		private bool samd;
		private int ownerId;
		private int counter;
		private int numRowsBtnMatrix;
		private AppActions appAction;
		private int numBuildingProcs;
		private int numReadyProcs;
		private int numPendingProcs;
		private int numRunningProcs;
		private int numSuspendedProcs;
		private int numProcsCompletedNormally;
		private int numProcsCompletedAbnormally;
		/// <summary>
		/// Proc id to Proc. Only the (ownerId, appId, buildingApp) constructor fills it. Suspend,
		/// Resume, Abort, GetProc, BuildProcs and the counter setters all read it, so they need an
		/// App made that way.
		/// </summary>
		private HybridDictionary appProcs;
		private ArrayList appErrors = new ArrayList();
		/// <summary>
		/// File id to file name. Filled only when the app is loaded with buildingApp true, and
		/// TransferInputFiles reads it.
		/// </summary>
		private HybridDictionary inputFileNames;

		public string AppName
		{
			get{ return appName;}
			set{ appName = value;}
		}

		public string AppStatus 
		{
			get{ return appStatus;}
			set{ appStatus = value;}
		}

		public int AppId
		{
			get{ return appId;}
		}

		public int OwnerId
		{
			get{ return ownerId;}
		}

		public string Description 
		{
			get{ return description;}
			set{description = value;}
		}

		public ArrayList AppErrors 
		{
			get{ return appErrors; }
		}

		public ICollection AppProcs
		{
			get{ return appProcs.Values; }
		}

		public int Counter 
		{
			get{return counter;}
			set{counter = value;}
		}

		public int NumRowsBtnMatrix
		{
			get{ return numRowsBtnMatrix;}
			set{ numRowsBtnMatrix = value;}
		}

		public bool SAMD 
		{
			get{ return samd; }
			set{ samd = value; }
		}

		/// <summary>
		/// True once any error text has been recorded. App itself only ever appends to appErrors.
		/// </summary>
		public bool Alerts
		{
			get{ return (appErrors.Count > 0);}
		}

		/// <summary>
		/// The numeric values are written to the database as tinyint and cast back in the loading
		/// constructor, so renumbering them breaks apps already stored.
		/// </summary>
		private enum AppActions 
		{
			NONE = 0,
			COMPLETED = 1,
			TRANSFER_INPUT_FILES_TO_AGENTS = 2,
			BUILD_APP_PROCS = 3
		}

		//
		//Stuff regarding App status 
		//

		public int NumBuildingProcs
		{
			get{ return numBuildingProcs;}
			// At zero the build is over. It is a normal build only if every proc was counted
			// ready: 5 procs with 4 ready gives "Abnormal Build". Only a normal build records
			// COMPLETED, so a later Build call on an abnormal one runs BuildProcs again.
			set
			{
				numBuildingProcs = value;
				if(numBuildingProcs == 0)
				{
					if(numReadyProcs != appProcs.Count)
						UpdateAppStatus("Abnormal Build");
					else
					{
						UpdateAppStatus("Normal Build");
						UpdateAppAction(AppActions.COMPLETED);
					}

					// RemoveActiveApp only drops the app when the owner is not logged in.
					AppManager.RemoveActiveApp(ownerId,appId);
				}
			}
		}

		public int NumReadyProcs
		{
			get{ return numReadyProcs;}
			set{ numReadyProcs = value;}
		}

		public int NumPendingProcs
		{
			get{ return numPendingProcs;}
			set{ numPendingProcs = value;}
		}

		public int NumRunningProcs
		{
			get{ return numRunningProcs;}
			set{ numRunningProcs = value;}
		}

		public int NumSuspendedProcs
		{
			get{ return numSuspendedProcs;}
			// Reaching zero reports "Running" again, and none left running "Suspended", unless an
			// abort is under way, so "Aborting" is not overwritten. This status is held in memory only.
			set
			{
				numSuspendedProcs = value;
				if(numSuspendedProcs == 0 && !appStatus.Equals("Aborting"))
					appStatus = "Running";
				else if(numRunningProcs == 0 && !appStatus.Equals("Aborting"))
					appStatus = "Suspended";
			}
		}

		public int NumProcsCompletedNormally
		{
			get{ return numProcsCompletedNormally;}
			set
			{
				numProcsCompletedNormally = value;
				// Every completion recomputes the overall status, which may end the app.
				SetAppStatus();
			}
		}

		public int NumProcsCompletedAbnormally
		{
			get{ return numProcsCompletedAbnormally;}
			set
			{
				numProcsCompletedAbnormally = value;
				SetAppStatus();
			}
		}		

		//
		//Constructors
		//

		public App(int ownerId, int appId, string appName, bool samd, int counter)
		{
			this.ownerId = ownerId;
			this.appId = appId;
			this.counter = counter;
			this.appName = appName;
			this.samd = samd;

			// Without a matching row, description and appStatus stay null and numRowsBtnMatrix
			// stays 0. No procs are loaded here.
			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("GetAppInfo",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					
					cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;
					cmd.Parameters.Add("@getAppProcs",SqlDbType.Bit).Value = false;

					con.Open();
					SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

					if(rdr.Read())
					{
						description = rdr.GetString(0);
						appStatus = rdr.GetString(1);
						// Converting through the string accepts whatever numeric SQL type the
						// column has.
						numRowsBtnMatrix = Convert.ToInt32(rdr.GetValue(2).ToString());
					}

					rdr.Close();
					appProcs = null;
				}
			}
		}
		
		//Constructor for building and running apps
		public App(int ownerId, int appId, bool buildingApp)
		{
			this.ownerId = ownerId;
			this.appId = appId;

			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("GetAppInfo",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					

					cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;
					cmd.Parameters.Add("@getAppProcs",SqlDbType.Bit).Value = true;
					cmd.Parameters.Add("@buildingApp",SqlDbType.Bit).Value = buildingApp;
					
					con.Open();
					SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);

					if(rdr.Read())
					{
						// Limited to Int16, so a stored counter above 32767 throws
						// OverflowException.
						counter = Convert.ToInt16(rdr.GetSqlValue(0).ToString());
						appName = rdr.GetString(1);
						appStatus = rdr.GetString(2);
						appAction = (AppActions) Convert.ToInt16(rdr.GetSqlValue(3).ToString());
					}

					rdr.NextResult();
					appProcs = new HybridDictionary();
					while(rdr.Read())
						appProcs.Add(rdr.GetInt32(0), new Proc(ownerId, appId, rdr.GetInt32(0), buildingApp));

					if(buildingApp)
					{
						rdr.NextResult();
						inputFileNames = new HybridDictionary();
						while(rdr.Read())
							inputFileNames.Add(rdr.GetInt32(0),rdr.GetString(1));
					}

					rdr.Close();
				}
			}
		}

		//Constructor for apps that are added or raw built. Not put into the AppManager.
		//Called from Create
		public App(int ownerId, int appId, string appName, string appStatus, string description, bool samd, int counter, int numBtnMatrixRows)
		{
			this.appId = appId;
			this.ownerId = ownerId;
			this.counter = counter;
			this.appName = appName;
			this.appStatus = appStatus;
			this.samd = samd;
			numRowsBtnMatrix = numBtnMatrixRows;
			this.description = description;
			appProcs = null; //Only for raw built and input files not transferred yet apps, this is why no Proc objects.
		}
		
		//
		//Non-Constructor Methods
		//

		//Used to create a new app
		public static App Create(int ownerId, string appName, string description, bool samd)
		{
			// -1 means no id came back from InsertApp, and Create then returns null.
			int appId = -1;
			int numBtnMatrixRows = Convert.ToInt32(ConfigurationSettings.AppSettings["defaultNumRows"]);

			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("InsertApp",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@appName",SqlDbType.VarChar,15).Value = appName;
					cmd.Parameters.Add("@description",SqlDbType.VarChar,200).Value = description;
					cmd.Parameters.Add("@samd",SqlDbType.Bit).Value = samd;
					cmd.Parameters.Add("@ownerId",SqlDbType.Int).Value = ownerId;
					cmd.Parameters.Add("@btnMatrixNumRows",SqlDbType.TinyInt).Value = numBtnMatrixRows;
					cmd.Parameters.Add("@appId",SqlDbType.Int).Direction = ParameterDirection.Output;

					con.Open();
					cmd.ExecuteNonQuery();
					appId = (int) cmd.Parameters["@appId"].Value;
				}
			}

			if(appId != -1) //If the app has been successfully inserted in the DB
			{
				//Add dataset with one table with two columns,
				DataSet ds = new DataSet();
				ds.Tables.Add(new DataTable());		

				//The first is the primary key column containing the file_id
				DataColumn column = new DataColumn("File_Id", System.Type.GetType("System.Int32"));
				column.AllowDBNull = false;
				column.Unique = true;
				ds.Tables[0].Columns.Add(column);
				ds.Tables[0].PrimaryKey = new DataColumn[]{column};

				//The second is the file content
				column = new DataColumn("FileContent", System.Type.GetType("System.Byte[]"));
				column.AllowDBNull = false;
				ds.Tables[0].Columns.Add(column);

				//Create the directory for the app and export the data file
				string dir = Global.DedipServerPath + "\\" + ownerId + "\\" + appId;
				Directory.CreateDirectory(dir);
				// The schema is written so that the still empty table reads back later with its
				// File_Id and FileContent columns.
				ds.WriteXml(dir+"\\InputFiles.data",XmlWriteMode.WriteSchema);  

				// A new app starts as "Raw" with counter 0 and no procs.
				return(new App(ownerId, appId, appName, "Raw", description, samd, 0, numBtnMatrixRows));
			}
			else
				return null;
		}

		//Used to apply updates from the edit assistant
		public bool Update()
		{
			bool appUpdatedCompletely = false;

			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("UpdateApp",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@ownerId",SqlDbType.Int).Value = ownerId;
					cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;
					cmd.Parameters.Add("@appName",SqlDbType.VarChar,15).Value = appName;
					cmd.Parameters.Add("@description",SqlDbType.VarChar,200).Value = description;
					cmd.Parameters.Add("@samd",SqlDbType.Bit).Value = samd;
					cmd.Parameters.Add("@appUpdatedCompletely",SqlDbType.Bit).Direction = ParameterDirection.Output;

					con.Open();
					cmd.ExecuteNonQuery();
					appUpdatedCompletely = (bool) cmd.Parameters["@appUpdatedCompletely"].Value;
				}
			}

			return appUpdatedCompletely;
		}

		/// <summary>
		/// Removes the database row first, then the app's directory with everything in it.
		/// </summary>
		public void Delete()
		{
			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("DelApp",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;

					con.Open();
					cmd.ExecuteNonQuery();
				}
			}

			//Delete the app's directory
			string dir = Global.DedipServerPath + "\\" + ownerId + "\\" + appId;
			if(Directory.Exists(dir))
				Directory.Delete(dir,true);
		}

		/// <summary>
		/// Runs on a thread started by AppManager.BuildApp. The switch resumes from the persisted
		/// phase, and COMPLETED does nothing. Errors are logged here and not rethrown.
		/// </summary>
		public void Build()
		{
			try 
			{
				switch(appAction)
				{
					case AppActions.NONE: //Never completed the app build
						appStatus = "Building";
						// True tells the stored procedure this is the first transfer round.
						TransferInputFiles(true);
						break;
					case AppActions.TRANSFER_INPUT_FILES_TO_AGENTS:
						TransferInputFiles(false);
						break;
					case AppActions.BUILD_APP_PROCS:
						BuildProcs();
						break;
				}
			}
			catch(Exception ex) 
			{ 
				using(NDC.Push(""))
				{
					Global.Logger.Error("Error building application.",ex);
				}
			}
		}

		//Called from Build() and TransferInputFiles_CallBack()
		private void TransferInputFiles(bool appActionNone)
		{
			appStatus = "Transferring Input Files to Agents";

			try 
			{					
				using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
				{
					using(SqlCommand cmd = new SqlCommand("GetInputFileIdsNeedSendToNodes",con))
					{
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;
						cmd.Parameters.Add("@appActionNone",SqlDbType.Bit).Value = appActionNone;

						con.Open();
						SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
						// The phase is saved as soon as the agent list is read, so a later Build
						// passes false and only repeats the transfer.
						if(appActionNone)
							UpdateAppAction(AppActions.TRANSFER_INPUT_FILES_TO_AGENTS);

						ArrayList agentIds = new ArrayList();
						while(rdr.Read())
							agentIds.Add(rdr.GetInt32(0)); //Agent Id

						if(agentIds.Count > 0) //Are there any nodes to send the input files to?
						{
							DataTable inputFileNamesTable = SQLOps.GetDataTable(inputFileNames,"InputFileNames","File_Id","File_Name");
							DataTable inputFileContentTable = SQLOps.GetDataTable(Global.DedipServerPath + "\\" + ownerId + "\\" + appId + "\\InputFiles.data",0);

							for(int i = 0; i < agentIds.Count; i++)
							{
								rdr.NextResult();

								//Build the condition to extract only the input files needed for this particular node
								StringBuilder condition = new StringBuilder();
								while(rdr.Read())
									condition.Append(", " + rdr.GetInt32(0)); //File id

								//Remove the first ", "
								condition.Remove(0,2);

								//Apply the filter of input files needed for this particular node to the input files names table
								DataTable selectedInputFileNamesTable = SQLOps.GetDataTable(inputFileNamesTable.Select("File_Id in ( " + condition.ToString() + " )"),"SelectedInputFileNames","File_Id","File_Name");

								//Join the previous table with the input file content table to create a new one with the selected file names and content
								DataTable newInputFileContentTable = SQLOps.Join("InputFiles",selectedInputFileNamesTable,inputFileContentTable,"File_Id","File_Id");
								// The agent receives the joined rows without either key column.
								newInputFileContentTable.Columns.Remove("File_Id_Second");
								newInputFileContentTable.Columns.Remove("File_Id");
							
								//Create a new data set with the necessary input files and send to the respective node
								DataSet ds = new DataSet();
								ds.Tables.Add(newInputFileContentTable);

								DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService((int) agentIds[i]);
								appStatus = "Transferring Input files to Agent " + dedipAgentService.AgentName;
								// The proxy is passed as state so the callback knows which agent
								// answered.
								dedipAgentService.BeginTransferInputFiles(ownerId,appId,ds,new AsyncCallback(TransferInputFiles_CallBack),dedipAgentService);
							}
							// Closed only after every per-agent result set has been read.
							rdr.Close();

							//Free resources
							inputFileNamesTable = null;
							inputFileContentTable = null;
						}
						else //The app doesn't need more input files transferred to any node => move to the next phase, ie, build the app procs
						{
							rdr.Close();
							appStatus = "Input files transferred successfully to all Agents";
							UpdateAppAction(AppActions.BUILD_APP_PROCS);
							BuildProcs();
						}
					}
				}
			}
			catch(Exception e) 
			{ 
				using(NDC.Push(""))
				{
					Global.Logger.Error("Error transferring input files.",e);
				}
			}
		}

		//This code is executed by the thread created by the Web service
		private void TransferInputFiles_CallBack(IAsyncResult ar)
		{
			object[] err = null;
			string failInfo = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy) ar.AsyncState;

			try 
			{
				err = dedipAgentService.EndTransferInputFiles(ar);
			} 
			catch(System.Net.WebException ex) 
			{
				using(NDC.Push(ownerId + " :: " + appId)){ Global.Logger.Error("",ex); }
				failInfo = ex.Message;
			}
			
			
			if(failInfo.Equals("") && err == null)
			{
				//Tell the manager to remove this Agent from the agents list that need to get input files
				int numNodesNeedSendInputFilesTo = -1;
				
				using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
				{
					using(SqlCommand cmd = new SqlCommand("DeleteNodeNeedSendInputFilesTo",con))
					{
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;
						cmd.Parameters.Add("@nodeId",SqlDbType.Int).Value = dedipAgentService.AgentId;
						cmd.Parameters.Add("@numNodesNeedSendInputFilesTo",SqlDbType.Int).Direction = ParameterDirection.Output;

						con.Open();
						cmd.ExecuteNonQuery();
						numNodesNeedSendInputFilesTo = (int) cmd.Parameters["@numNodesNeedSendInputFilesTo"].Value;
					}
				}

				appStatus = "Input files successfully transferred to Agent " + dedipAgentService.AgentName;
				if(numNodesNeedSendInputFilesTo == 0) //Finish when sent to all nodes
				{
					appStatus = "Input files transferred successfully to all Agents";
					UpdateAppAction(AppActions.BUILD_APP_PROCS);
					BuildProcs();
				}
			}
			else
			{
				appStatus = "Error transferring Input files to Agent " + dedipAgentService.AgentName;
				lock(appErrors)
					if(!failInfo.Equals(""))
						appErrors.Add(DateTime.UtcNow.ToString() + "   " + failInfo);
					else
						appErrors.Add(((DateTime) err[0]).ToString() + "   " + ((Exception) err[1]).Message);
			}
		}

		//Called from Build()
		private void BuildProcs()
		{
			appStatus = "Building Processes";

			// The procs' callbacks count down under this lock, so none ends the build before all are counted.
			lock(this)
			{
				foreach(DictionaryEntry proc in appProcs)
				{
					Proc p = (Proc) proc.Value;
					if(p.ProcStatus.Equals("Configured"))
					{
						numBuildingProcs++;					
						p.Build();
					}
					else if(p.ProcStatus.Equals("Ready"))
						numReadyProcs++;
				}

				// No proc to build: the build is over now
				if(numBuildingProcs == 0)
					NumBuildingProcs = 0;
			}
		}

		/// <summary>
		/// Runs on a thread started by AppManager.RunApp. Every proc waits as Pending, and the
		/// beginning procs, those no dependency feeds, start.
		/// </summary>
		public void Run() 
		{
			try
			{
				UpdateAppStatus("Running");
				numReadyProcs = numRunningProcs = numSuspendedProcs = 0;
				numProcsCompletedNormally = numProcsCompletedAbnormally = 0;
				numPendingProcs = appProcs.Count;

				ArrayList beginningProcIds = new ArrayList();
				foreach(DictionaryEntry proc in appProcs)
				{
					Proc p = (Proc) proc.Value;
					p.UpdateProcStatus("Pending");
					if(p.GetParentDeps().Count == 0)
						beginningProcIds.Add(p.ProcId);
				}

				lock(this)
				{
					RunChildProcs(beginningProcIds);
				}
			}
			catch(Exception ex) 
			{ 
				using(NDC.Push(""))
				{
					Global.Logger.Error("Error running application.",ex);
				}
			}
		}

		/// <summary>
		/// Starts each pending proc whose parents have all completed normally, and skips each one
		/// of which a parent did not.
		/// </summary>
		public void RunChildProcs(ArrayList childProcIds) 
		{
			foreach(int childProcId in childProcIds)
			{
				Proc child = GetProc(childProcId);
				if(!child.ProcStatus.Equals("Pending"))
					continue;

				bool parentsCompletedNormally = true;
				bool parentsFailed = false;
				foreach(int parentProcId in child.GetParentDeps())
				{
					string parentStatus = GetProc(parentProcId).ProcStatus;
					parentsCompletedNormally &= parentStatus.Equals("Normal Completion");
					parentsFailed |= parentStatus.Equals("Abnormal Completion") || parentStatus.Equals("Skipped");
				}

				if(parentsCompletedNormally)
				{
					numPendingProcs--;
					numRunningProcs++;
					child.Run();
				}
				else if(parentsFailed)
					child.Skip();
			}
		}

		/// <summary>
		/// Only procs reported as running are asked to suspend. The status changes in memory only.
		/// </summary>
		public void Suspend()
		{
			appStatus = "Suspending";

			//Ask each running proc to suspend
			foreach(DictionaryEntry proc in appProcs)
			{
				Proc p = (Proc) proc.Value;
				if(p.ProcStatus.Equals("Running"))
					p.Suspend();
			}
		}

		public void Resume()
		{
			appStatus = "Resuming";

			//Ask each suspended proc to resume
			foreach(DictionaryEntry proc in appProcs)
			{
				Proc p = (Proc) proc.Value;
				if(p.ProcStatus.Equals("Suspended"))
					p.Resume();
			}
		}

		/// <summary>
		/// Every proc is asked to abort, whatever its status.
		/// </summary>
		public void Abort()
		{
			appStatus = "Aborting";

			//Ask each proc to abort
			foreach(DictionaryEntry proc in appProcs)
				((Proc) proc.Value).Abort();
		}

		/// <summary>
		/// Runs the application again from its start.
		/// </summary>
		public void Restart()
		{
			Run();
		}

		//
		//Methods regarding app procs
		//

		public Proc GetProc(int procId)
		{
			if(appProcs.Contains(procId))
				return (Proc) appProcs[procId];
			else
				return null;
		}

		/// <summary>
		/// Sets the field first, then persists it. The stored value is what the loading constructor
		/// reads back into appAction.
		/// </summary>
		private void UpdateAppAction(AppActions newAppAction)
		{
			appAction = newAppAction;

			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("UpdateAppAction",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;
					cmd.Parameters.Add("@appAction",SqlDbType.TinyInt).Value = appAction;

					con.Open();
					cmd.ExecuteNonQuery();
				}
			}
		}

		//
		//Methods regarding app status
		//

		private void SetAppStatus()
		{
			if(numProcsCompletedNormally == appProcs.Count)
			{
				UpdateAppStatus("Normal Completion");
				AppManager.RemoveActiveApp(ownerId,appId);
			}
			else if((numProcsCompletedNormally+numProcsCompletedAbnormally == appProcs.Count) 
				   || (numProcsCompletedAbnormally == appProcs.Count))
			{
				UpdateAppStatus("Abnormal Completion");
				AppManager.RemoveActiveApp(ownerId,appId);
			}
		}

		public void UpdateAppStatus(string newAppStatus)
		{
			appStatus = newAppStatus;
			UpdateAppStatus();
		}

		public void UpdateAppStatus()
		{
			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("UpdateAppStatus",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@app_Id",SqlDbType.Int).Value = appId;
					// The status parameter is sized 20 characters, so statuses persisted here must
					// fit in it.
					cmd.Parameters.Add("@status",SqlDbType.VarChar,20).Value = appStatus;

					con.Open();
					cmd.ExecuteNonQuery();
				}
			}
		}

		public static bool IsAppConfigured(int appId)
		{
			bool appConfigured = false;

			using(SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using(SqlCommand cmd = new SqlCommand("CheckAppConfigured",con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@appId",SqlDbType.Int).Value = appId;
					cmd.Parameters.Add("@appConfigured",SqlDbType.Bit).Direction = ParameterDirection.Output;

					con.Open();
					cmd.ExecuteNonQuery();			
					appConfigured = (bool) cmd.Parameters["@appConfigured"].Value;
				}
			}

			return appConfigured;
		}
	}
}
