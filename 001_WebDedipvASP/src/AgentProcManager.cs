namespace WebDedip_vASP {
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Data;
    using System.Threading;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using log4net;
    using System.IO;
    using WebDedip_vASP.DedipServerWebService;

    /// <summary>
    /// Keeps every known AgentProc, keyed "&lt;serverHostAddress&gt;_&lt;procId&gt;", e.g. "h_3",
    /// with the input request watchers of interactive runs and the requests being answered. All
    /// state is static; the dictionaries are created by the private constructor of the single
    /// instance.
    /// </summary>
    public sealed class AgentProcManager
    {
        private static readonly AgentProcManager instance = new AgentProcManager();
        private static HybridDictionary agentProcs;
        private static HybridDictionary userInputRequests_Watchers;
        private static HybridDictionary userInputRequests_InTransfer;

        /// <summary>
        /// An explicit static constructor makes the instance, and with it the dictionaries, be
        /// created on first use of the class.
        /// </summary>
        static AgentProcManager()
        {
        }

        private AgentProcManager()
        {
            agentProcs = new HybridDictionary();
            userInputRequests_Watchers = new HybridDictionary();
            userInputRequests_InTransfer = new HybridDictionary();
        }

        public static AgentProcManager GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// The lock is held during the DedipServer call in AgentProc.Create, so other lookups wait
        /// for it; a failed call adds no entry.
        /// </summary>
        private static AgentProc GetAgentProc(string serverHostAddress, int procId)
        {
            AgentProc agentProc;
            string key = serverHostAddress + "_" + procId;
            lock (agentProcs)
            {
                // If a call to the web service isn't made and the information about the process is locally available
                if (agentProcs.Contains(key))
                    agentProc = (AgentProc)agentProcs[key];
                else // There isn't a previous call to TransferFiles for this process
                {
                    agentProc = AgentProc.Create(serverHostAddress, procId);
                    agentProcs.Add(key, agentProc);
                }
            }
            // Replaces the top NDC entry of the calling thread with this proc's context.
            NDC.Pop();
            NDC.Push(agentProc.NdcContext);
            return agentProc;
        }

        public static ProcFilesAndOutput RunProc(int procId, bool forwardOutputFiles, string serverHostAddress)
        {
            AgentProc agentProc = GetAgentProc(serverHostAddress, procId);
            string key = serverHostAddress + "_" + procId;
            // Output and Temp must already exist, as created by TransferProcFiles; otherwise
            // GetFiles throws DirectoryNotFoundException.
            if (Directory.GetFiles(agentProc.ProcDirPath + @"\Output").Length != 0)
                agentProc.ResetDir("Output");
            if (Directory.GetFiles(agentProc.ProcDirPath + @"\Temp").Length != 0)
                agentProc.ResetDir("Temp");
            if (agentProc.Interactive)
            {
                // The file is not created here: AgentProc.RunProc resets a Temp folder that holds files, and that would leave the watcher without its folder.
                string userInputRequestFilePath = agentProc.ProcDirPath + @"\Temp\" + @"InputRequest" + procId + ".xml";
                FileSystemWatcher fsw = new FileSystemWatcher(Path.GetDirectoryName(userInputRequestFilePath), Path.GetFileName(userInputRequestFilePath));
                // Size to buffer external process user input requests.
                fsw.InternalBufferSize = 4;
                // Watch for notifications to the last write time of the file. The last write time should be updated with external process and the file has content written to it.
                fsw.NotifyFilter = NotifyFilters.LastWrite;
                // One write can raise several Changed events; OnUserInputRequest lets only one
                // transfer per key run at a time.
                fsw.Changed += delegate(object sender, FileSystemEventArgs e) { OnUserInputRequest(agentProc, key, e.FullPath); };
                fsw.EnableRaisingEvents = true;
                // Add throws ArgumentException if a watcher for this key is already registered.
                lock (userInputRequests_Watchers)
                    userInputRequests_Watchers.Add(key, fsw);
            }
            try
            {
                agentProc.InitProcThread();
                agentProc.ProcThread.Start();
                // Join makes the call synchronous. The run gets its own thread so that AbortProc,
                // SuspendProc and ResumeProc can act on it.
                agentProc.ProcThread.Join();
                if (agentProc.ProcError != null)
                    throw agentProc.ProcError;
            }
            finally
            {
                if (agentProc.Interactive)
                {
                    ((FileSystemWatcher)userInputRequests_Watchers[key]).EnableRaisingEvents = false;
                    ((FileSystemWatcher)userInputRequests_Watchers[key]).Dispose();
                    lock (userInputRequests_Watchers)
                        userInputRequests_Watchers.Remove(key);
                }
                // The proc stays in agentProcs only when its output files are to be forwarded and
                // the run succeeded; otherwise the next lookup asks DedipServer again.
                if (!forwardOutputFiles || agentProc.Aborted || agentProc.ProcError != null)
                {
                    lock (agentProcs)
                        agentProcs.Remove(key);
                }
            }

            // Reached only when ProcError is null, which includes an aborted run whose Output and
            // Temp were emptied.
            return GetProcFilesAndOutput(agentProc, false);
        }

        /// <summary>
        /// Sends the input request the process wrote to DedipServer (on a thread of its own, as the call waits for the user) and writes the
        /// values that come back beside it, in InputValues<procId>.xml, where the process waits for them; no values (timeout, ignore, abort
        /// or error) write an empty file. An emptied request file, or a change while its request is being answered, is passed over.
        /// </summary>
        private static void OnUserInputRequest(AgentProc agentProc, string key, string userInputRequestFilePath)
        {
            lock (userInputRequests_InTransfer)
            {
                // An empty request file, or a key already in transfer, is passed over.
                if (userInputRequests_InTransfer.Contains(key) || new FileInfo(userInputRequestFilePath).Length == 0)
                    return;
                userInputRequests_InTransfer.Add(key, null);
            }
            new Thread(delegate()
            {
                byte[] inputValuesContent = null;
                using (NDC.Push(agentProc.NdcContext))
                {
                    try
                    {
                        int timeout = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("inputRequestTimeOut"));
                        DedipServerWebServiceProxy dsWebSvcProxy = new DedipServerWebServiceProxy(agentProc.ServerHostAddress);
                        // The server may wait the full inputRequestTimeOut before replying, so
                        // generalTimeOut is added, e.g. 60000 + 30000 = 90000 ms.
                        dsWebSvcProxy.Timeout = timeout + Convert.ToInt32(ConfigurationSettings.AppSettings.Get("generalTimeOut"));
                        // The deadline is sent in UTC.
                        inputValuesContent = dsWebSvcProxy.TransferInputRequest(DateTime.UtcNow.AddMilliseconds(timeout), agentProc.AppId, agentProc.ProcId, File.ReadAllBytes(userInputRequestFilePath));
                    }
                    catch (Exception e)
                    {
                        Global.Logger.Error("Transfer of the input request to DedipServer failed.", e);
                    }
                    // Released before the values file is written, so a new request the process
                    // writes after reading the values is not passed over.
                    lock (userInputRequests_InTransfer)
                        userInputRequests_InTransfer.Remove(key);
                    // An empty file is written on failure too, so the waiting process always gets
                    // an answer.
                    File.WriteAllBytes(Path.GetDirectoryName(userInputRequestFilePath) + @"\InputValues" + agentProc.ProcId + ".xml", inputValuesContent == null ? new byte[0] : inputValuesContent);
                }
            }).Start();
        }

        public static object[] GetProcOutput(string serverHostAddress, int procId, bool getProcErrors)
        {
            object[] retVal = new object[1];
            AgentProc agentProc = GetAgentProc(serverHostAddress, procId);
            if (getProcErrors)
            {
                retVal[0] = agentProc.GetProcOutput("Errors");
            }
            else
            {
                retVal[0] = agentProc.GetProcOutput("Output");
            }
            return retVal;
        }

        public static ProcFilesAndOutput GetProcFilesAndOutput(string serverHostAddress, int procId, Boolean buildOutput)
        {
            AgentProc agentProc = GetAgentProc(serverHostAddress, procId);
            return GetProcFilesAndOutput(agentProc, buildOutput);
        }

        private static ProcFilesAndOutput GetProcFilesAndOutput(AgentProc agentProc, Boolean buildOutput)
        {
            ProcFilesAndOutput result = new ProcFilesAndOutput();
            result.Output = agentProc.GetProcOutput("Output");
            result.Errors = agentProc.GetProcOutput("Errors");
            if (buildOutput)
                result.ProcFiles = agentProc.GetProcFiles("CompiledFiles", "CompiledSourceCode");
            else
                result.ProcFiles = agentProc.GetProcFiles("OutputFiles", "Output");

            return result;
        }

        public static void TransferInputFiles(string serverHostAddress, int ownerId, int appId, DataSet ds)
        {
            // Clears all procs and directories of the app before new input arrives. If any of them
            // is busy nothing is removed and the transfer still goes ahead.
            DeleteProcInfo(serverHostAddress, ownerId, appId, -1);

            AgentProc input = new AgentProc(ownerId, appId, serverHostAddress);
            input.TransferProcFiles(true, ds);
        }

        /// <summary>
        /// Receives a file transfer request containing the specified DataSet and its corresponding metadata.
        /// </summary>
        /// <param name="ownerId">The DedipOwnerId of the user who originally submitted the application.</param>
        /// <param name="appId">The application Id of the application for which the files are being transferred.</param>
        /// <param name="procId">The processId of the process for which the files are being transferred.</param>
        /// <param name="procInteractive">Flag indicating if the process represented by this thread is interactive or not.</param>
        /// <param name="ds">The DataSet containing the files to be transferred to the target agent.</param>
        public static void TransferProcFiles(string serverHostAddress, int ownerId, int appId, int procId, bool procInteractive, DataSet ds)
        {
            // The indexer replaces any existing entry, so a new transfer starts from a fresh
            // AgentProc.
            AgentProc processFiles = new AgentProc(ownerId, appId, procId, procInteractive, serverHostAddress);
            lock (agentProcs)
                agentProcs[serverHostAddress + "_" + procId] = processFiles;

            processFiles.TransferProcFiles(false, ds);
        }

        /// <summary>
        /// Synchronous execution of the Compliation on the specified source files.
        /// A complete file and directory structure must be provided with all the source code and build.bat file needed for a successful compilation.
        /// </summary>
        /// <param name="serverHostAddress">The hostAddress of the DedipServer that owns the process.</param>
        /// <param name="procId">The processId of the process for which the files are being compiled.</param>
        /// <returns>The compiled files, the output from the compiler and the errors, if any.</returns>
        public static ProcFilesAndOutput CompileProcFiles(string serverHostAddress, int procId)
        {
            // Get the agentProc associated with the target process.
            AgentProc agentProc = GetAgentProc(serverHostAddress, procId);
            // Sequential call to proc compilation.
            agentProc.CompileSourceFiles();
            // Return files and output to be returned to DedipServer
            return GetProcFilesAndOutput(agentProc, true);
        }

        /// <summary>
        /// Copies the named output files of a process into the Executables folder of a dependent process.
        /// </summary>
        public static void ForwardOutputFiles(string serverHostAddress, int procId, string destNodePath, DataSet intermediateFilesDS)
        {
            GetAgentProc(serverHostAddress, procId).ForwardOutputFiles(destNodePath, intermediateFilesDS);
        }

        public static void SuspendProc(string serverHostAddress, int procId)
        {
            AgentProc agentProc = GetAgentProc(serverHostAddress, procId);
            agentProc.ProcThread.Suspend();
            // No input requests are forwarded while the thread is suspended.
            if (agentProc.Interactive)
                ((FileSystemWatcher)userInputRequests_Watchers[serverHostAddress + "_" + procId]).EnableRaisingEvents = false;
        }

        public static void ResumeProc(string serverHostAddress, int procId)
        {
            AgentProc agentProc = GetAgentProc(serverHostAddress, procId);
            agentProc.ProcThread.Resume();
            if (agentProc.Interactive)
                ((FileSystemWatcher)userInputRequests_Watchers[serverHostAddress + "_" + procId]).EnableRaisingEvents = true;
        }

        public static void AbortProc(string serverHostAddress, int procId)
        {
            Thread procThread = GetAgentProc(serverHostAddress, procId).ProcThread;
            // Abort raises ThreadAbortException in AgentProc.RunProc, which marks the proc
            // aborted; Join waits for its finally block to kill the process.
            if (procThread != null && procThread.IsAlive)
            {
                procThread.Abort();
                procThread.Join();
            }
        }

        public void RestartProcThread(string serverHostAddress, int procId)
        {
            AgentProc agentProc = GetAgentProc(serverHostAddress, procId);
        }

        /// <summary>
        /// Removes proc entities associated with the specified appId from the memory of the Agent and deletes their directory.
        /// Only requests with a procId of -1 are served.
        /// </summary>
        /// <param name="serverHostAddress">The hostAddress of the DedipServer containing this DedipAgent.</param>
        /// <param name="ownerId">The owner of the thread and process subdirectory to be removed.</param>
        /// <param name="appId">The application to which the threads and directories to be removed belong.</param>
        /// <param name="procId">The process thread and directory to be removed.</param>
        public static Boolean DeleteProcInfo(string serverHostAddress, int ownerId, int appId, int procId)
        {
            // If procId is -1 this function is serving a request for all processes of a certain app.
            if (procId == -1)
            {

                string dirPath;
                bool procsAreBusy = false;

                // Verify that there aren't threads associated with the specified app running, in which case this function 
                // returns false otherwise true after executing the cleanup of all procs of the targeted app.
                AgentProc agentProc;
                lock (agentProcs)
                {
                    foreach (DictionaryEntry entry in agentProcs)
                    {
                        agentProc = (AgentProc)entry.Value;
                        if (agentProc.AppId == appId && agentProc.Busy)
                        {
                            procsAreBusy = true;
                            break;
                        }
                    }
                }

                // If the procs belonging to the target app are not busy remove them else leave them in place.
                if (!procsAreBusy)
                {
                    // A copy is enumerated, as entries are removed from agentProcs by their keys.
                    lock (agentProcs)
                    {
                        foreach (DictionaryEntry entry in new Hashtable(agentProcs))
                        {
                            agentProc = (AgentProc)entry.Value;
                            if (agentProc.AppId == appId)
                                agentProcs.Remove(entry.Key);
                        }
                    }
                    // If no procs are busy remove all the proc and input files associated with this app.
                    dirPath = Global.DedipAgentPath + @"\" + serverHostAddress + @"\" + ownerId + @"\" + appId;
                    // Deletes the whole app directory, Input and Processes included.
                    if (Directory.Exists(dirPath))
                        Directory.Delete(dirPath, true);
                    return true;
                }
            }

            // Any procId other than -1, or a busy app, returns false with nothing removed.
            return false;
        }
    }
}
