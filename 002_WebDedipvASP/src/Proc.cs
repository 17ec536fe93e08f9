/*
 * Represents one process of an app, loading its settings and dependency lists from SQL Server
 * through stored procedures and keeping its file stores as XML DataSet files in a per-proc cache
 * folder under Global.DedipServerPath. Build and Run dispatch on procAction, which is persisted
 * before each step so that a proc loaded again from the database resumes at the pending step. Each
 * step calls an agent web service asynchronously, and its callback records the outcome in the
 * status, in the shared App counters and in the errors list. On completion, the callbacks hand the
 * child procs to App.RunChildProcs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using log4net;

namespace WebDedip_vASP{
	/// <summary>
	/// Summary description for Proc.
	/// </summary>
	[Serializable]
	public class Proc{
		/// <summary>
		/// The pending step of a build or run, stored as a TinyInt by UpdateProcAction and read
		/// back as column 6 by the build/run constructor, so the member order fixes the stored
		/// numbers. NONE means no step is pending and lets Build, Run, Suspend and Resume start
		/// something new. COMPLETED is written just before the action is reset to NONE.
		/// </summary>
		public enum ProcActions{
			NONE,
			COMPLETED,
			COMPILE_SOURCE_FILES_ON_AGENT,
			GET_BUILD_OUTPUT_FROM_AGENT,
			GET_RUN_OUTPUT_FROM_AGENT,
			FORWARD_INTERMEDIATE_FILES_TO_DEPENDENT_PROCS
		}


		private string procName;
			/// <summary>
			/// Free-text status that Abort compares literally with "Running" and "Suspended"; only
			/// UpdateProcStatus also writes it to the database.
			/// </summary>
			private string procStatus;
			private int procId;
			private int depLevel;
			/// <summary>
			/// The three dependency lists stay null until the first Get*Deps call, and LoadDeps
			/// then fills all three at once; parent and child lists hold proc ids as boxed ints,
			/// ioDeps holds file names.
			/// </summary>
			private ArrayList parentDeps;
			private ArrayList childDeps;
			private ArrayList ioDeps;
			/// <summary>
			/// Created eagerly so Alerts and ProcErrors work on every constructor path; each entry
			/// is a UTC time and a message joined by three spaces.
			/// </summary>
			private ArrayList errors = new ArrayList();
			/// <summary>
			/// Input file ids kept as strings, which ChosenInputFilesAsXML writes into the XML sent
			/// by Update.
			/// </summary>
			private ArrayList chosenInputFiles;
			/// <summary>
			/// Filled only by the build/run constructor when buildingProc is true; keys are file
			/// ids and values are file names, which Build joins with the stored file contents.
			/// </summary>
			private HybridDictionary executableFiles;
			private HybridDictionary sourceFiles;
			private int appId;
			private int ownerId;
			private int nodeId;
			private int procType;
			private int row;
			private int col;
			private string terminalId;
			private string execTime;
			private DateTime startExecTime;
			private DateTime endExecTime;
			private bool sourceBuild;
			private bool buildBatUploaded;
			private bool runBatUploaded;
			private bool interactive;
			private bool inputRequest;
			private ProcActions procAction;
			private DateTime irTimeoutDate;
			/// <summary>
			/// Non-null only between Abort and the next Run; it tells RunProc_CallBack to leave the
			/// counting to AbortProc_CallBack, and it picks the counter that AbortProc_CallBack
			/// decrements.
			/// </summary>
			private string statusBeforeAbort;


		/// <summary>
		/// Changes only through the build/run constructor and UpdateProcAction, which also persists
		/// it.
		/// </summary>
		public ProcActions ProcAction{
			get{
				return procAction;
			}
		}
		public string ProcName{
			get{
				return procName;
			}
			set{
				procName = value;
			}
		}
		/// <summary>
		/// The setter changes only the in-memory value; use UpdateProcStatus to persist it.
		/// </summary>
		public string ProcStatus{
			get{
				return procStatus;
			}
			set{
				procStatus = value;
			}
		}
		/// <summary>
		/// Read-only
		/// </summary>
		public int OwnerId{
			get{
				return ownerId;
			}
		}
		/// <summary>
		/// Read-only
		/// </summary>
		public int AppId{
			get{
				return appId;
			}
		}
		/// <summary>
		/// Read-only
		/// </summary>
		public int ProcId{
			get{
				return procId;
			}
		}
		public int NodeId{
			get{
				return nodeId;
			}
			set{
				nodeId = value;
			}
		}
		public int DepLevel{
			get{
				return depLevel;
			}
			set{
				depLevel = value;
			}
		}
		public bool InputRequest{
			get{
				return inputRequest;
			}
			set{
				inputRequest = value;
			}
		}
		public DateTime IR_TimeoutDate{
			get{
				return irTimeoutDate;
			}
			set{
				irTimeoutDate = value;
			}
		}


		/// <summary>
		/// Read-only property 
		/// </summary>
		public bool Alerts{
			// True once any agent failure has been recorded; ProcErrors hands out the same list,
			// so a caller that clears it also resets this flag.
			get{
				return (errors.Count > 0);
			}
		}
		/// <summary>
		/// Read-only property 
		/// </summary>
		public ArrayList ProcErrors{
			get{
				return errors;
			}
		}
		public int ProcType{
			get{
				return procType;
			}
			set{
				procType = value;
			}
		}
		public string ExecTime{
			get{
				return execTime;
			}
			set{
				execTime = value;
			}
		}
		public bool Interactive{
			get{
				return interactive;
			}
			set{
				interactive = value;
			}
		}
		public bool SourceBuild{
			get{
				return sourceBuild;
			}
			set{
				sourceBuild = value;
			}
		}
		public bool BuildBatUploaded{
			get{
				return buildBatUploaded;
			}
			set{
				buildBatUploaded = value;
			}
		}
		public bool RunBatUploaded{
			get{
				return runBatUploaded;
			}
			set{
				runBatUploaded = value;
			}
		}
		public string TerminalId{
			get{
				return terminalId;
			}
			set{
				terminalId = value;
			}
		}
		/// <summary>
		/// Read-only property 
		/// </summary>
		public DateTime StartExecTime{
			get{
				return startExecTime;
			}
		}
		/// <summary>
		/// Read-only property 
		/// </summary>
		public DateTime EndExecTime{
			get{
				return endExecTime;
			}
		}
		/// <summary>
		/// Read-only property 
		/// </summary>
		public ArrayList ChosenInputFiles{
			get{
				return chosenInputFiles;
			}
		}
		/// <summary>
		/// Read-only 
		/// </summary>
		public HybridDictionary ExecutableFiles{
			get{
				return executableFiles;
			}
		}
		/// <summary>
		/// Read-only 
		/// </summary>
		public HybridDictionary SourceFiles{
			get{
				return sourceFiles;
			}
		}


		public Proc(int ownerId, int appId, int procId, string procName, int row,
				int col){
			this.row = row;
			this.col = col;
			this.ownerId = ownerId;
			this.appId = appId;
			this.procId = procId;
			this.procName = procName;

			using(SqlConnection dedipDbCon = new SqlConnection(
					System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand getProcInfo = new SqlCommand("GetProcInfo", dedipDbCon)){
					getProcInfo.CommandType = CommandType.StoredProcedure;
					getProcInfo.Parameters.Add("@procId", SqlDbType.Int).Value = procId;
					getProcInfo.Parameters.Add("@getProcInfoForBuildOrRun", 
							SqlDbType.Bit).Value = false;
					dedipDbCon.Open();
					SqlDataReader reader = getProcInfo.ExecuteReader(
							CommandBehavior.CloseConnection);
					if(reader.Read()){
						procStatus            = reader.GetString(0);
						nodeId                = reader.GetInt32(1);
						// GetValue().ToString() turns a database NULL into an empty string instead
						// of throwing as GetString would.
						terminalId            = reader.GetValue(2).ToString();
						execTime              = reader.GetString(3);
						interactive           = reader.GetBoolean(4);
						sourceBuild           = reader.GetBoolean(5);
						buildBatUploaded      = reader.GetBoolean(6);
						runBatUploaded        = reader.GetBoolean(7);
						// Parsing the column's SQL value as text gives a short for any integer
						// column width.
						procType              = Convert.ToInt16(reader.GetSqlValue(8).ToString());
					}
					// Moves to the second result set whether or not a settings row was read.
					reader.NextResult();

					chosenInputFiles = new ArrayList();
					while(reader.Read()){
						chosenInputFiles.Add(reader.GetInt32(0).ToString());
					}
					// CommandBehavior.CloseConnection makes this Close also close the connection
					// before the using blocks dispose it.
					reader.Close();
				}
			}
		}

		/// <summary>
		/// This constructor is used to create a proc in which the Building Thread works
		/// </summary>
		public Proc(int ownerId, int appId, int procId, bool buildingProc){
			this.ownerId = ownerId;
			this.appId = appId;
			this.procId = procId;

			using(SqlConnection dedipDbCon = new SqlConnection(
					System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand getProcInfo = new SqlCommand("GetProcInfo", dedipDbCon)){
					getProcInfo.CommandType = CommandType.StoredProcedure;
					getProcInfo.Parameters.Add("@procId", SqlDbType.Int).Value = procId;
					getProcInfo.Parameters.Add("@buildingProc", SqlDbType.Bit).Value = 
							buildingProc;
					getProcInfo.Parameters.Add("@getProcInfoForBuildOrRun", 
							SqlDbType.Bit).Value = true;
					dedipDbCon.Open();
					SqlDataReader reader = getProcInfo.ExecuteReader(
							CommandBehavior.CloseConnection);
					// Name, status and action are read for every proc; for a proc named "FT", the
					// node, time and build columns are skipped and those fields keep their
					// defaults.
					if(reader.Read()){
						procName         = reader.GetString(0);
						procStatus       = reader.GetString(1);
						if(!procName.Equals("FT")){
							nodeId           = reader.GetInt32(2);
							execTime         = reader.GetString(3);
							interactive      = reader.GetBoolean(4);
							sourceBuild      = reader.GetBoolean(5);
						}
						// Restoring the persisted action is what lets Build or Run resume the step
						// that was pending.
						procAction = (ProcActions)Convert.ToInt16(reader.GetSqlValue(6).ToString());
					}
					// Further result sets are read only for a building proc not named "FT":
					// executable files first, then source files only when sourceBuild is set. A
					// duplicate file id makes HybridDictionary.Add throw.
					if(buildingProc && !procName.Equals("FT")){
						reader.NextResult();
						executableFiles = new HybridDictionary();
						while(reader.Read()){
							executableFiles.Add(reader.GetInt32(0), reader.GetString(1));
						}
						if(sourceBuild){
							reader.NextResult();
							sourceFiles = new HybridDictionary();
							while(reader.Read()){
								sourceFiles.Add(reader.GetInt32(0), reader.GetString(1));
							}
						}
					}
					reader.Close();
				}
			}
		}

		/// <summary>
		/// This constructor is used on when inserting a new proc into the database.
		/// 
		/// It does not populate:
		/// 	startExecTime, executableFiles, sourceFiles
		/// </summary>
		public Proc(int ownerId, int appId, int procId, string procName, int row,
				int col, string terminalId, string execTime, bool interactive,
				bool sourceBuild, bool buildBatUploaded, bool runBatUploaded, 
				int procType, int nodeId, string procStatus){
			this.ownerId = ownerId;
			this.appId = appId;
			this.procId = procId;
			this.procName = procName;
			this.row = row;
			this.col = col;
			this.terminalId = terminalId;
			this.execTime = execTime;
			this.interactive = interactive;
			this.sourceBuild = sourceBuild;
			this.buildBatUploaded = buildBatUploaded;
			this.runBatUploaded = runBatUploaded;
			this.procType = procType;
			this.nodeId = nodeId;
			this.procStatus = procStatus;
			this.chosenInputFiles = new ArrayList();
		}



		/// <summary>
		/// Parameters all not null
		/// </summary>
		public static Proc Create(int ownerId, int appId, string procName, int row,
					int col, int nodeId, string execTime, int procType,
					bool interactive, string terminalId, bool sourceBuild){
			// Create returns null when the id is still -1 after the insert.
			int procid = -1;
			using(SqlConnection dedipDbCon = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand insertProc = new SqlCommand("InsertProc", dedipDbCon)){
					insertProc.CommandType = CommandType.StoredProcedure;
					insertProc.Parameters.Add("@procName", SqlDbType.VarChar, 13).Value = procName;
					insertProc.Parameters.Add("@app_Id", SqlDbType.Int).Value = appId;
					insertProc.Parameters.Add("@row", SqlDbType.TinyInt).Value = row;
					insertProc.Parameters.Add("@col", SqlDbType.TinyInt).Value = col;
					insertProc.Parameters.Add("@nodeId", SqlDbType.Int).Value = nodeId;
					insertProc.Parameters.Add("@execTime", SqlDbType.VarChar, 8).Value = execTime;
					insertProc.Parameters.Add("@procType#", SqlDbType.TinyInt).Value = procType;
					insertProc.Parameters.Add("@interactive", SqlDbType.Bit).Value = interactive;
					insertProc.Parameters.Add("@terminalId", SqlDbType.VarChar, 
							10).Value = terminalId;
					insertProc.Parameters.Add("@sourceBuild", SqlDbType.Bit).Value = sourceBuild;
					insertProc.Parameters.Add("@procId", SqlDbType.Int).Direction = 
							ParameterDirection.Output;
					dedipDbCon.Open();
					insertProc.ExecuteNonQuery();
					procid = (int)insertProc.Parameters["@procId"].Value;
				}
			}
			if(procid != -1){
				// The empty store has one table with a non-null, unique File_Id primary key and a
				// non-null byte[] FileContent column; writing it with WriteSchema lets
				// ReadEmptyFileStore get the same columns and key back with ReadSchema.
				DataSet ds = new DataSet();
				ds.Tables.Add(new DataTable());
				DataColumn dc = new DataColumn("File_Id", typeof(int));
				dc.AllowDBNull = false;
				dc.Unique = true;
				ds.Tables[0].Columns.Add(dc);
				ds.Tables[0].PrimaryKey = new DataColumn[]{dc};
				dc = new DataColumn("FileContent", typeof(byte[]));
				dc.AllowDBNull = false;
				ds.Tables[0].Columns.Add(dc);
				// For owner 7, app 3 and new proc 42 this gives DedipServerPath\7\3\Processes\42,
				// the same folder that Build, SaveProcOutput and Delete compute.
				string cacheFolderPath = Global.DedipServerPath + "\\" + ownerId + "\\"
						+ appId + "\\Processes\\" + procid;
				// CreateDirectory also creates the missing owner, app and Processes folders, and
				// it does not fail when the folder already exists.
				System.IO.Directory.CreateDirectory(cacheFolderPath);
				ds.WriteXml(cacheFolderPath + "\\SourceFiles.data", XmlWriteMode.WriteSchema);
				ds.WriteXml(cacheFolderPath + "\\CompiledSourceFiles.data", XmlWriteMode.WriteSchema);
				ds.WriteXml(cacheFolderPath + "\\ExecutableFiles.data", XmlWriteMode.WriteSchema);
				ds.WriteXml(cacheFolderPath + "\\OutputFiles.data", XmlWriteMode.WriteSchema);
				ds.WriteXml(cacheFolderPath + "\\ErrorFiles.data", XmlWriteMode.WriteSchema);
				return new Proc(ownerId, appId, procid, procName, row, col, terminalId,
						execTime, interactive, sourceBuild, false, false, procType,
						nodeId, "Raw");
			} else return null;
		}

		public void Delete(){
			using(SqlConnection dedipDbCon = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand delProc = new SqlCommand("DelProc", dedipDbCon)){
					delProc.CommandType = CommandType.StoredProcedure;
					delProc.Parameters.Add("@procId", 
							SqlDbType.Int).Value = procId;
    					delProc.Parameters.Add("@fileTransfer", SqlDbType.Bit).Value = 
							procName.Equals("FT");
					delProc.Parameters.Add("@appId", SqlDbType.Int).Value = appId;
					dedipDbCon.Open();
					delProc.ExecuteNonQuery();
				}
			}
			string procCacheFolderPath = Global.DedipServerPath + "\\" + ownerId + "\\" 
					+ appId + "\\Processes\\" + procId;
			if(System.IO.Directory.Exists(procCacheFolderPath)){
    				System.IO.Directory.Delete(procCacheFolderPath, true);
			}
		}

		/// <summary>
		/// returns true if proc is updated completely, false otherwise (and does not update at all).
		/// </summary>
		public bool Update(){
			bool procUpdatedCompletely = false;

			using(SqlConnection dedipDbCon = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand updateProc = new SqlCommand("UpdateProc", dedipDbCon)){
					updateProc.CommandType = CommandType.StoredProcedure;
					updateProc.Parameters.Add("@procId", SqlDbType.Int).Value = procId;
					updateProc.Parameters.Add("@procName", SqlDbType.VarChar, 
							13).Value = procName;
					updateProc.Parameters.Add("@appId", SqlDbType.Int).Value = appId;
					updateProc.Parameters.Add("@nodeId", SqlDbType.Int).Value = nodeId;
					updateProc.Parameters.Add("@execTime", SqlDbType.Char, 
							8).Value = execTime;
					updateProc.Parameters.Add("@procType#", SqlDbType.SmallInt).Value = 
							procType;
					updateProc.Parameters.Add("@interactive", SqlDbType.Bit).Value = 
							interactive;
					updateProc.Parameters.Add("@terminalId", SqlDbType.VarChar, 
							10).Value = terminalId;
					updateProc.Parameters.Add("@sourceBuild", SqlDbType.Bit).Value = 
							sourceBuild;
					// The stored procedure decides, and reports in @procUpdatedCompletely, whether
					// the update was applied.
					updateProc.Parameters.Add("@chosenIFsXml", SqlDbType.Xml).Value = 
							ChosenInputFilesAsXML();
					updateProc.Parameters.Add("@procUpdatedCompletely", SqlDbType.Bit).Direction = 
							ParameterDirection.Output;
					dedipDbCon.Open();
					updateProc.ExecuteNonQuery();
					procUpdatedCompletely = (bool)updateProc.Parameters["@procUpdatedCompletely"].Value;
				}
			}
			return procUpdatedCompletely;
		}
		/// <summary>
		/// For ids "12" and "15" the result is &lt;a&gt;&lt;e i="12" /&gt;&lt;e i="15"
		/// /&gt;&lt;/a&gt;; with no ids it is &lt;a&gt;&lt;/a&gt;.
		/// </summary>
		private string ChosenInputFilesAsXML(){
			string chosenIFsXml = "<a>";
			foreach(string f in chosenInputFiles)
				chosenIFsXml += "<e i=\"" + f + "\" />";
			chosenIFsXml += "</a>";
			return chosenIFsXml;
		}

		/// <summary>
		/// Starts or resumes a build according to procAction: NONE sends the files to the agent,
		/// the compile and build-output actions resume the step that was pending, and any other
		/// action does nothing. It needs a proc from the build/run constructor with buildingProc
		/// true so that executableFiles, and sourceFiles for a source build, are loaded.
		/// </summary>
		public void Build(){
			switch(procAction){
			case ProcActions.NONE:
				// set procstatus to "building" to prevent web app from calling stop query
				procStatus = "Building";
				DataSet buildFiles = new DataSet();
				string cacheFolderPath = Global.DedipServerPath + "\\" + ownerId + "\\"
						+ appId + "\\Processes\\" + procId;
				DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
				// Joins the file names with the contents in the cache store on File_Id; the join
				// adds File_Id_Second, and both id columns are dropped so that only the remaining
				// columns go to the agent.
				DataTable exeFiles = SQLOps.Join("ExecutableFiles", 
						SQLOps.GetDataTable(executableFiles, "ExecutableFiles",
						"File_Id", "File_Name"), SQLOps.GetDataTable(cacheFolderPath +
						"\\ExecutableFiles.data", 0), "File_Id", "File_Id");
				exeFiles.Columns.Remove("File_Id_Second");
				exeFiles.Columns.Remove("File_Id");
				buildFiles.Tables.Add(exeFiles);
				if(sourceBuild){
					DataTable srcFiles = SQLOps.Join("SourceFiles", 
							SQLOps.GetDataTable(sourceFiles, "SourceFiles", "File_Id",
							"File_Name"), SQLOps.GetDataTable(cacheFolderPath + 
							"\\SourceFiles.data", 0), "File_Id", "File_Id");
					srcFiles.Columns.Remove("File_Id_Second");
					srcFiles.Columns.Remove("File_Id");
					buildFiles.Tables.Add(srcFiles);
				}

				// Only the in-memory status changes here; the callbacks persist the outcome.
				procStatus = "Transfering Process Files to Agent " + dedipAgentService.AgentName;
				// The proxy travels as the async state so that the callback, which runs on another
				// thread, can call End on the same proxy.
				dedipAgentService.BeginTransferProcFiles(
						ownerId, appId, procId, buildFiles, interactive, 
						new AsyncCallback(TransferProcFiles_CallBack), dedipAgentService);
				break;
			case ProcActions.COMPILE_SOURCE_FILES_ON_AGENT:
				CompileSourceFiles();
				break;
			case ProcActions.GET_BUILD_OUTPUT_FROM_AGENT:
				GetProcFilesAndOutput(true);
				break;
			}
		}
		/// <summary>
		/// Success means no WebException and a null result; a non-null result is a two-element
		/// array holding the agent's failure time and exception.
		/// </summary>
		private void TransferProcFiles_CallBack(IAsyncResult ar){
			object[] results = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				results = dedipAgentService.EndTransferProcFiles(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}
			App currentApp = AppManager.GetApp(appId);
			if(webExceptionMessage.Equals("") && results == null){
				if(sourceBuild){
					// The compile action is persisted before the call, so a Build after an
					// interruption compiles again instead of transferring the files again.
					UpdateProcAction(ProcActions.COMPILE_SOURCE_FILES_ON_AGENT);
					CompileSourceFiles();
				}else{
					UpdateProcStatus("Ready");
					// COMPLETED is written, then the action returns to NONE, so a later Build
					// starts a fresh transfer.
					UpdateProcAction(ProcActions.COMPLETED);
					UpdateProcAction(ProcActions.NONE);
					lock(currentApp){
						currentApp.NumReadyProcs++;
						currentApp.NumBuildingProcs--;
					}
				}
				return;
			}
			// On failure the action is still NONE, so the next Build repeats the whole transfer.
			UpdateProcStatus("Abnormal Build");
			lock(currentApp)
				currentApp.NumBuildingProcs--;
			if(!webExceptionMessage.Equals(""))
				errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
			else
    				errors.Add(((DateTime)results[0]) + "   " + ((Exception)results[1]).Message);
		}
		/// <summary>
		/// The in-memory status shows the step until CompileSourceFiles_CallBack persists the
		/// outcome.
		/// </summary>
		private void CompileSourceFiles(){
			procStatus = "Compiling Source Files";
			DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
			dedipAgentService.BeginCompileSourceFiles(procId,
					new AsyncCallback(CompileSourceFiles_CallBack), dedipAgentService);
		}
		/// <summary>
		/// The building counter drops whatever the outcome, so each compiled proc must reach this
		/// callback once. A WebException leaves result null, which the webExceptionMessage test must rule
		/// out before GetType is called.
		/// </summary>
		private void CompileSourceFiles_CallBack(IAsyncResult ar){
			object result = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				result = dedipAgentService.EndCompileSourceFiles(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}
			App currentApp = AppManager.GetApp(appId);
			if((webExceptionMessage.Equals("")) && 
					result.GetType() == typeof(ProcFilesAndOutput)){
				// The output action is persisted before saving, so if the save is interrupted,
				// Build retries it through GetProcFilesAndOutput(true) instead of recompiling.
				UpdateProcAction(ProcActions.GET_BUILD_OUTPUT_FROM_AGENT);
				SaveProcOutput(true, (ProcFilesAndOutput)result);	
				UpdateProcAction(ProcActions.COMPLETED);
				UpdateProcStatus("Ready");
				UpdateProcAction(ProcActions.NONE);
				lock(currentApp)
					currentApp.NumReadyProcs++;
			}else{
				// The action stays COMPILE_SOURCE_FILES_ON_AGENT, so the next Build compiles
				// again.
				UpdateProcStatus("Abnormal Build");
				if(!webExceptionMessage.Equals(""))
					errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
				else{
					// Any result that is not a ProcFilesAndOutput is taken as an ExceptionInfo,
					// the other ReturnResult type.
					ExceptionInfo expInfo = (ExceptionInfo)result;
					errors.Add(
							expInfo.UtcDateTime + "   " + expInfo.Error.Message);
				}
			}
			lock(currentApp)
				currentApp.NumBuildingProcs--;
		}
		/// <summary>
		/// Resumes an interrupted retrieval; the status reads "Retrieving Build Output" or
		/// "Retrieving Run Output".
		/// </summary>
		private void GetProcFilesAndOutput(bool buildOutput){
			procStatus = "Retrieving " + (buildOutput ? "Build" : "Run") + " Output";
			DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
			dedipAgentService.BeginGetProcFilesAndOutput(procId, buildOutput,
					new AsyncCallback(GetProcFilesAndOutput_CallBack), dedipAgentService);
		}
		private void GetProcFilesAndOutput_CallBack(IAsyncResult ar){
			object result = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				result = dedipAgentService.EndGetProcFilesAndOutput(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}
			App currentApp = AppManager.GetApp(appId);
			// Build or run is taken from procAction, not from the call, so the action must still
			// be GET_BUILD_OUTPUT_FROM_AGENT for build output; any other action is treated as a
			// run.
			bool buildOutput = (procAction == ProcActions.GET_BUILD_OUTPUT_FROM_AGENT);
			if(webExceptionMessage.Equals("") && 
					result.GetType() == typeof(ProcFilesAndOutput)){
				SaveProcOutput(buildOutput, (ProcFilesAndOutput)result);
				UpdateProcAction(ProcActions.COMPLETED);
				if(buildOutput){
					UpdateProcStatus("Ready");
					UpdateProcAction(ProcActions.NONE);
					lock(currentApp){
						currentApp.NumReadyProcs++;
						currentApp.NumBuildingProcs--;
					}
				}else
					CompleteNormally(currentApp);
				return;
			}
			// The output action is left unchanged, so the next Build or Run retries the retrieval.
			if(!webExceptionMessage.Equals(""))
				errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
			else{
				ExceptionInfo expInfo = (ExceptionInfo)result;
				errors.Add(
						expInfo.UtcDateTime + "   " + expInfo.Error.Message);
			}
			// A failed build retrieval only leaves the building count; a failed run retrieval
			// completes the run abnormally and hands on the children.
			if(buildOutput){
				UpdateProcStatus("Abnormal Build");
				lock(currentApp)
					currentApp.NumBuildingProcs--;
			}else
				CompleteAbnormally(currentApp);
		}
		/// <summary>
		/// Starts or resumes a run according to procAction: NONE starts it, the run-output and
		/// forwarding actions resume the pending step, and any other action does nothing.
		/// </summary>
		public void Run(){
			switch(procAction){
			case ProcActions.NONE:
                                // set procstatus to "running" to prevent web app from calling stop query
				procStatus = "Running";
				// Cleared so that this run's RunProc_CallBack is not mistaken for the callback of
				// an aborted run.
				statusBeforeAbort = null;
				// A dependency runs by forwarding its intermediate files to its destination.
				if(procName.Equals("FT")){
					// The forwarding action is persisted first, so a later Run resumes forwarding.
					UpdateProcAction(ProcActions.FORWARD_INTERMEDIATE_FILES_TO_DEPENDENT_PROCS);
					ForwardOutputFiles();
					break;
				}
				DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
				// With child dependencies the agent keeps the outputs for them to be forwarded.
				dedipAgentService.BeginRunProc(procId, GetChildDeps().Count > 0,
						new AsyncCallback(RunProc_CallBack), dedipAgentService);
				break;
			case ProcActions.GET_RUN_OUTPUT_FROM_AGENT:
				GetProcFilesAndOutput(false);
				break;
			case ProcActions.FORWARD_INTERMEDIATE_FILES_TO_DEPENDENT_PROCS:
				ForwardOutputFiles();
				break;
			}
		}
		/// <summary>
		/// On success the run-output action is persisted before saving, so an interrupted save is
		/// retried by Run through GetProcFilesAndOutput(false); any failure completes the run
		/// abnormally.
		/// </summary>
		private void RunProc_CallBack(IAsyncResult ar){
			object result = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				result = dedipAgentService.EndRunProc(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}
			// An aborted run is counted by AbortProc_CallBack.
			if(statusBeforeAbort != null)
				return;
			App currentApp = AppManager.GetApp(appId);
			if(webExceptionMessage.Equals("") && 
					result.GetType() == typeof(ProcFilesAndOutput)){
				UpdateProcAction(ProcActions.GET_RUN_OUTPUT_FROM_AGENT);
				SaveProcOutput(false, (ProcFilesAndOutput)result);
				UpdateProcAction(ProcActions.COMPLETED);
				CompleteNormally(currentApp);
			}else{
				if(!webExceptionMessage.Equals(""))
					errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
				else{
					ExceptionInfo expInfo = (ExceptionInfo)result;
					errors.Add(
							expInfo.UtcDateTime + "   " + expInfo.Error.Message);
				}
				CompleteAbnormally(currentApp);
			}
		}
		/// <summary>
		/// Ends a run normally: the counters move and the children whose parents are all done may start.
		/// </summary>
		private void CompleteNormally(App currentApp){
			UpdateProcStatus("Normal Completion");
			UpdateProcAction(ProcActions.NONE);
			lock(currentApp){
				currentApp.NumRunningProcs--;
				currentApp.NumProcsCompletedNormally++;
				currentApp.RunChildProcs(GetChildDeps());
			}
		}
		/// <summary>
		/// Same counter move and child hand-off as CompleteNormally, but counted as abnormal; the
		/// action returns to NONE so that a later Run starts fresh.
		/// </summary>
		private void CompleteAbnormally(App currentApp){
			UpdateProcStatus("Abnormal Completion");
			UpdateProcAction(ProcActions.NONE);
			lock(currentApp){
				currentApp.NumRunningProcs--;
				currentApp.NumProcsCompletedAbnormally++;
				currentApp.RunChildProcs(GetChildDeps());
			}
		}
		/// <summary>
		/// Run of a dependency: the source proc's agent copies the intermediate files from the
		/// source's outputs into the Executables folder that the destination's agent keeps.
		/// </summary>
		private void ForwardOutputFiles(){
			procStatus = "Forwarding Intermediate Files";
			// The code takes the first parent as the source proc and the first child as the
			// destination, casting the stored ids back to int.
			Proc sourceProc = AppManager.GetProc(appId, (int)GetParentDeps()[0]);
			Proc destProc = AppManager.GetProc(appId, (int)GetChildDeps()[0]);
			// The request goes to the source proc's agent. For owner 7, app 3 and destination proc
			// 42, the target is <dest DataFolder>\7\3\Processes\42\Executables.
			DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(sourceProc.NodeId);
			string destNodePath = DedipAgentWebServiceManager.GetDedipAgentWebService(destProc.NodeId).DataFolder
					+ "\\" + ownerId + "\\" + appId + "\\Processes\\" + destProc.ProcId + "\\Executables";
			DataSet intermediateFilesDS = new DataSet();
			// A one-column table that lists, by name, the intermediate files to forward.
			intermediateFilesDS.Tables.Add("IntermediateFiles").Columns.Add("FileName", typeof(string));
			foreach(string fileName in GetIoDeps())
				intermediateFilesDS.Tables[0].Rows.Add(new object[]{fileName});
			dedipAgentService.BeginForwardOutputFiles(sourceProc.ProcId, destNodePath,
					intermediateFilesDS, new AsyncCallback(ForwardOutputFiles_CallBack), dedipAgentService);
		}
		/// <summary>
		/// Success means no WebException and a null result. Either outcome ends with the action
		/// back at NONE through CompleteNormally or CompleteAbnormally, so a failed forward is not
		/// resumed.
		/// </summary>
		private void ForwardOutputFiles_CallBack(IAsyncResult ar){
			object[] results = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				results = dedipAgentService.EndForwardOutputFiles(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}
			App currentApp = AppManager.GetApp(appId);
			if(webExceptionMessage.Equals("") && results == null){
				UpdateProcAction(ProcActions.COMPLETED);
				CompleteNormally(currentApp);
				return;
			}
			if(!webExceptionMessage.Equals(""))
				errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
			else
				errors.Add(((DateTime)results[0]) + "   " + ((Exception)results[1]).Message);
			CompleteAbnormally(currentApp);
		}
		/// <summary>
		/// Ignored while a build or run step is pending; the status changes only in memory.
		/// </summary>
		public void Suspend(){
			if(procAction == ProcActions.NONE){
				procStatus = "Suspending";
				DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
				dedipAgentService.BeginSuspendProc(procId,
					new AsyncCallback(SuspendProc_CallBack), dedipAgentService);
			}
		}
		/// <summary>
		/// The running count drops either way. Success sets the in-memory status "Suspended", which
		/// is what lets Abort act on the proc. Failure counts the proc as abnormally completed.
		/// </summary>
		private void SuspendProc_CallBack(IAsyncResult ar){
			object[] results = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				results = dedipAgentService.EndSuspendProc(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}

			App currentApp = AppManager.GetApp(appId);
			currentApp.NumRunningProcs--;
			if(webExceptionMessage.Equals("") && results == null){
				procStatus = "Suspended";
				currentApp.NumSuspendedProcs++;
			}else{
				UpdateProcStatus("Abnormal Completion");
				currentApp.NumProcsCompletedAbnormally++;
				if(!webExceptionMessage.Equals(""))
					errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
				else
    					errors.Add(((DateTime)results[0]) + "   " + ((Exception)results[1]).Message);
			}
		}
		/// <summary>
		/// Ignored while a step is pending; the status changes only in memory.
		/// </summary>
		public void Resume(){
			if(procAction == ProcActions.NONE){
				procStatus = "Resuming";
				DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
				dedipAgentService.BeginResumeProc(procId,
					new AsyncCallback(ResumeProc_CallBack), dedipAgentService);
			}
		}
		/// <summary>
		/// The suspended count drops either way. Success restores "Running" in memory, so Abort
		/// applies again, and failure counts the proc as abnormally completed.
		/// </summary>
		private void ResumeProc_CallBack(IAsyncResult ar){
			object[] results = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				results = dedipAgentService.EndResumeProc(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}

			App currentApp = AppManager.GetApp(appId);
			currentApp.NumSuspendedProcs--;
			if(webExceptionMessage.Equals("") && results == null){
				procStatus = "Running";
				currentApp.NumRunningProcs++;
			}else{
				UpdateProcStatus("Abnormal Completion");
				currentApp.NumProcsCompletedAbnormally++;
				if(!webExceptionMessage.Equals(""))
					errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
				else
    					errors.Add(((DateTime)results[0]) + "   " + ((Exception)results[1]).Message);
			}
		}
		public void Cancel(){
			procStatus = "Canceling";
			DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
		}
		/// <summary>
		/// Acts only on "Running" or "Suspended", so a second Abort while the status is "Aborting"
		/// does nothing. The old status is saved before it is overwritten, because
		/// AbortProc_CallBack needs it.
		/// </summary>
		public void Abort(){
			switch(procStatus){
			case "Running":
			case "Suspended":
				statusBeforeAbort = procStatus;
				procStatus = "Aborting";
				DedipAgentWebServiceProxy dedipAgentService = DedipAgentWebServiceManager.GetDedipAgentWebService(nodeId);
				dedipAgentService.BeginAbortProc(procId,
					new AsyncCallback(AbortProc_CallBack), dedipAgentService);
				break;
			}
		}
		/// <summary>
		/// The proc ends as "Abnormal Completion" whatever the agent reports. With no exception and
		/// a null result, no error is recorded.
		/// </summary>
		private void AbortProc_CallBack(IAsyncResult ar){
			object[] results = null;
			string webExceptionMessage = "";
			DedipAgentWebServiceProxy dedipAgentService = (DedipAgentWebServiceProxy)ar.AsyncState;
			try{
				results = dedipAgentService.EndAbortProc(ar);
			}catch(WebException we){
				using(NDC.Push(ownerId + " :: " + appId + " :: " + procId)){
					Global.Logger.Error("", we);
				}
				webExceptionMessage = we.Message;
			}

			App currentApp = AppManager.GetApp(appId);
			// The counter to decrement is chosen from the status the proc had when it was aborted.
			switch(statusBeforeAbort){
			case "Running":
				currentApp.NumRunningProcs--;
				break;
			case "Suspended":
				currentApp.NumSuspendedProcs--;
				break;
			case "Pending":
				currentApp.NumPendingProcs--;
				break;
			}
			UpdateProcStatus("Abnormal Completion");
			if(!webExceptionMessage.Equals(""))
				errors.Add(DateTime.UtcNow + "   " + webExceptionMessage);
			else if(results != null)
				errors.Add(((DateTime)results[0]) + "   " + ((Exception)results[1]).Message);
			// The abnormal count and the child hand-off share the App lock, like the other
			// completions.
			lock(currentApp){
				currentApp.NumProcsCompletedAbnormally++;
				currentApp.RunChildProcs(GetChildDeps());
			}
		}
		/// <summary>
		/// A pending proc whose parents did not all complete normally never runs, and neither do
		/// its children.
		/// </summary>
		public void Skip(){
			// The status is persisted, then one proc moves from the pending count to the abnormal
			// count before its children are handed on.
			App currentApp = AppManager.GetApp(appId);
			UpdateProcStatus("Skipped");
			currentApp.NumPendingProcs--;
			currentApp.NumProcsCompletedAbnormally++;
			currentApp.RunChildProcs(GetChildDeps());
		}

		/// <summary>
		/// Keeps what the agent returned: the compiled files of a build, or the output files of a
		/// run, and the Output and Errors text, when not empty, as a file each in OutputFiles.data
		/// and ErrorFiles.data, all with their file rows. The files a previous build or run left
		/// there go first (a build's also its compiled files).
		/// </summary>
		private void SaveProcOutput(bool buildOutput, ProcFilesAndOutput procFilesAndOutput){
			string cacheFolderPath = Global.DedipServerPath + "\\" + ownerId + "\\"
					+ appId + "\\Processes\\" + procId;
			using(SqlConnection dedipDbCon = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand getFiles = new SqlCommand("GetFiles", dedipDbCon)){
					getFiles.CommandType = CommandType.StoredProcedure;
					getFiles.Parameters.Add("@id", SqlDbType.Int).Value = procId;
					getFiles.Parameters.Add("@isProcId", SqlDbType.Bit).Value = true;
					dedipDbCon.Open();
					ArrayList oldFileIds = new ArrayList();
					// Without CloseConnection, because the same connection runs the DelFile
					// commands.
					SqlDataReader reader = getFiles.ExecuteReader();
					// source, compiled, executable, output and error files
					for(int i = 0; i < 5; i++, reader.NextResult())
						while(reader.Read())
							if(i > 2 || (i == 1 && buildOutput))
								oldFileIds.Add(reader.GetInt32(0));
					// The reader must be closed before the deletes, since a SqlConnection refuses
					// another command while a reader is open on it unless MARS is enabled. The
					// loop has collected ids from result set 1 (for a build only), 3 and 4; a
					// build deletes compiled, output and error files, a run only output and error
					// files.
					reader.Close();
					foreach(int fileId in oldFileIds){
						using(SqlCommand delFile = new SqlCommand("DelFile", dedipDbCon)){
							delFile.CommandType = CommandType.StoredProcedure;
							delFile.Parameters.Add("@fileId", SqlDbType.Int).Value = fileId;
							delFile.ExecuteNonQuery();
						}
					}
				}
			}
			// The stores are read only for their schema and then emptied, so each rewritten store
			// holds just this output. For a run, the output text goes into the same DataSet as the
			// output files.
			DataSet filesDS = ReadEmptyFileStore(cacheFolderPath + (buildOutput ? "\\CompiledSourceFiles.data" : "\\OutputFiles.data"));
			DataSet outputDS = buildOutput ? ReadEmptyFileStore(cacheFolderPath + "\\OutputFiles.data") : filesDS;
			DataSet errorDS = ReadEmptyFileStore(cacheFolderPath + "\\ErrorFiles.data");
			foreach(DataRow row in procFilesAndOutput.ProcFiles.Rows)
				DedipFileManager.SaveFile(procId, filesDS, (string)row["FileName"], "application/octet-stream",
						buildOutput ? "compiled" : "output", (byte[])row["FileContent"]);
			// A build writes BuildOutput.txt and BuildErrors.txt, a run RunOutput.txt and
			// RunErrors.txt; empty or null texts are not saved.
			string prefix = buildOutput ? "Build" : "Run";
			if(procFilesAndOutput.Output != null && !procFilesAndOutput.Output.Equals(""))
				DedipFileManager.SaveFile(procId, outputDS, prefix + "Output.txt", "text/plain", "output", Encoding.UTF8.GetBytes(procFilesAndOutput.Output));
			if(procFilesAndOutput.Errors != null && !procFilesAndOutput.Errors.Equals(""))
				DedipFileManager.SaveFile(procId, errorDS, prefix + "Errors.txt", "text/plain", "error", Encoding.UTF8.GetBytes(procFilesAndOutput.Errors));
			// OutputFiles.data and ErrorFiles.data are rewritten after both builds and runs,
			// matching the rows deleted above.
			if(buildOutput)
				filesDS.WriteXml(cacheFolderPath + "\\CompiledSourceFiles.data", XmlWriteMode.WriteSchema);
			outputDS.WriteXml(cacheFolderPath + "\\OutputFiles.data", XmlWriteMode.WriteSchema);
			errorDS.WriteXml(cacheFolderPath + "\\ErrorFiles.data", XmlWriteMode.WriteSchema);
		}
		/// <summary>
		/// ReadSchema recovers the columns and key that Create wrote, and Clear leaves an empty
		/// first table with that schema.
		/// </summary>
		private static DataSet ReadEmptyFileStore(string dataFilePath){
			DataSet ds = new DataSet();
			ds.ReadXml(dataFilePath, XmlReadMode.ReadSchema);
			ds.Tables[0].Clear();
			return ds;
		}
		/// <summary>
		/// The procs just before this one in the app's graph: for a proc, the dependencies ("FT")
		/// that feed it; for a dependency, its source proc.
		/// </summary>
        public ArrayList GetParentDeps() {
			// The first of the three getters loads all the lists, and later calls reuse them for
			// the life of this object.
			if(parentDeps == null)
				LoadDeps();
            return parentDeps;
        }
		/// <summary>
		/// The procs just after this one: for a proc, the dependencies it feeds; for a dependency,
		/// its destination proc.
		/// </summary>
		public ArrayList GetChildDeps(){
			if(childDeps == null)
				LoadDeps();
			return childDeps;
		}
		/// <summary>
		/// For a dependency, the names of the intermediate files it carries.
		/// </summary>
		public ArrayList GetIoDeps() {
			if(ioDeps == null)
				LoadDeps();
			return ioDeps;
		}
		public ArrayList GetChosenInputFiles() {
			return chosenInputFiles;
		}
		/// <summary>
		/// GetProcDeps returns three result sets in order: parent ids, child ids, file names. The
		/// lists are created before the query, so if it throws they stay empty and are not loaded
		/// again.
		/// </summary>
		private void LoadDeps(){
			parentDeps = new ArrayList();
			childDeps = new ArrayList();
			ioDeps = new ArrayList();
			using(SqlConnection dedipDbCon = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand getProcDeps = new SqlCommand("GetProcDeps", dedipDbCon)){
					getProcDeps.CommandType = CommandType.StoredProcedure;
					getProcDeps.Parameters.Add("@procId", SqlDbType.Int).Value = procId;
					dedipDbCon.Open();
					SqlDataReader reader = getProcDeps.ExecuteReader(CommandBehavior.CloseConnection);
					while(reader.Read())
						parentDeps.Add(reader.GetInt32(0));
					reader.NextResult();
					while(reader.Read())
						childDeps.Add(reader.GetInt32(0));
					reader.NextResult();
					while(reader.Read())
						ioDeps.Add(reader.GetString(0));
					reader.Close();
				}
			}
		}


		/// <summary>
		/// The in-memory action changes before the write, so it keeps the new value even if the
		/// stored procedure throws. The enum is sent as its number; for example,
		/// COMPILE_SOURCE_FILES_ON_AGENT is stored as 2.
		/// </summary>
		private void UpdateProcAction(ProcActions newProcAction){
			this.procAction = newProcAction;
			using(SqlConnection dedipDbCon = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand updateProcAction = new SqlCommand("UpdateProcAction", dedipDbCon)){
					updateProcAction.CommandType = CommandType.StoredProcedure;
					updateProcAction.Parameters.Add("@procId", SqlDbType.Int).Value = procId;
					updateProcAction.Parameters.Add("@procAction", SqlDbType.TinyInt).Value = procAction;
					dedipDbCon.Open();
					updateProcAction.ExecuteNonQuery();
				}
			}
		}
		/// <summary>
		/// The status passed here is persisted as VarChar(20); the longest one this class passes,
		/// "Abnormal Completion", has 19 characters.
		/// </summary>
		public void UpdateProcStatus(string newProcStatus){
			this.procStatus = newProcStatus;
			using(SqlConnection dedipDbCon = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["DedipDbCon"])){
				using(SqlCommand updateProcStatus = new SqlCommand("UpdateProcStatus", dedipDbCon)){
					updateProcStatus.CommandType = CommandType.StoredProcedure;
					updateProcStatus.Parameters.Add("@procId", SqlDbType.Int).Value = procId;
					updateProcStatus.Parameters.Add("@status", SqlDbType.VarChar, 20).Value = procStatus;
					dedipDbCon.Open();
					updateProcStatus.ExecuteNonQuery();
				}
			}
		}
	}
}
