namespace WebDedip_vASP {
    using System;
    using System.Web;
    using System.Configuration;
    using System.Diagnostics;
    using System.Data;
    using System.Threading;
    using System.Net;
    using System.Web.Services.Protocols;
    using System.IO;
    using System.Globalization;
    using WebDedip_vASP.DedipServerWebService;

    /// <summary>
    /// One process of an application on this Agent, with its directory tree and the state of its
    /// last compile or run. Busy is true while a compile, run, transfer or forwarding is in
    /// progress, and DeleteProcInfo leaves the app in place while any of its procs is busy.
    /// </summary>
    public class AgentProc
    {
        private bool busy;
        private bool aborted;
        private Process proc;
        private Thread thread;
        private bool interactive;
        private string procDirPath;
        private int appId;
        private int procId;
        private DateTime startTime;
        private DateTime endTime;
        private Exception error;
        private string ndcContext;
        private string serverHostAddress;

        public string ServerHostAddress { get { return this.serverHostAddress; } }
        public string NdcContext { get { return this.ndcContext; } }
        public Exception ProcError { get { return this.error; } }
        public bool Aborted { get { return this.aborted; } }
        public bool Busy { get { return this.busy; } }
        public Thread ProcThread { get { return this.thread; } }
        public bool Interactive { get { return this.interactive; } }
        public string ProcDirPath { get { return this.procDirPath; } }
        public int ProcId { get { return this.procId; } }
        public int AppId { get { return this.appId; } }
        public Process Proc { get { return this.proc; } }

        #region Constructors

        /// <summary>
        /// Used for an app's input files: only appId and the app directory are set, so procId,
        /// interactive and the NDC context keep their defaults.
        /// </summary>
        public AgentProc(int ownerId, int appId, string serverHostAddress)
        {
            this.appId = appId;
            // For ownerId 7 and appId 12 from host h this is <DedipAgentPath>\h\7\12.
            this.procDirPath = Global.DedipAgentPath + "\\" + serverHostAddress + "\\" + ownerId + "\\" + appId;
        }

        public AgentProc(int ownerId, int appId, int procId, bool interactive, string serverHostAddress)
        {
            this.appId = appId;
            this.procId = procId;
            this.interactive = interactive;
            this.serverHostAddress = serverHostAddress;
            // For ownerId 7, appId 12 and procId 3 this is <DedipAgentPath>\h\7\12\Processes\3. It
            // sits inside the app directory, so DeleteProcInfo removes it with the app.
            this.procDirPath = Global.DedipAgentPath + "\\" + serverHostAddress + "\\" + ownerId + "\\" + appId + "\\Processes\\" + procId;
            // Pushed on the log4net NDC so that log lines of this proc carry e.g. "h :: 7 :: 12 ::
            // 3".
            this.ndcContext = serverHostAddress + " :: " + ownerId + " :: " + appId + " :: " + procId;
        }

        /// <summary>
        /// Builds an AgentProc for a procId not yet known locally by asking DedipServer for its
        /// owner, app and interactive flag. Only a WebException is wrapped; other failures pass
        /// through unchanged.
        /// </summary>
        public static AgentProc Create(string serverHostAddress, int procId)
        {
            DedipServerWebServiceProxy dsWebSvcProxy = new DedipServerWebServiceProxy(serverHostAddress);
            // SoapHttpClientProtocol.Timeout is in milliseconds, so generalTimeOut is read as
            // milliseconds.
            dsWebSvcProxy.Timeout = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("generalTimeOut"));
            try
            {
                // Get process info from DedipServer
                Object[] result = dsWebSvcProxy.GetProcInfo(procId); // result[0] = ownerId, result[1] = appId, result[2] = procInteractive
                // The array must hold ownerId, appId and the interactive flag in this order and
                // with these types, or the casts throw InvalidCastException, which is not caught
                // here.
                return new AgentProc((int)result[0], (int)result[1], procId, (bool)result[2], serverHostAddress);
            }
            catch (WebException serviceException)
            {
                // On a timeout the pending request is aborted before the wrapped exception is
                // thrown.
                if (serviceException.Status == WebExceptionStatus.Timeout)
                    dsWebSvcProxy.Abort();
                throw new Exception("Invalid ProcId. Attempt to obtain process info from DedipServer failed.", serviceException);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Initializes the thread of execution.
        /// </summary>
        public void InitProcThread() { this.thread = new Thread(new ThreadStart(this.RunProc)); }

        /// <summary>
        /// Compiles the files located in the SourceCode directory associated with this process.
        /// Compilation is performed by running build.bat, which must also be located in the SourceCode directory.
        /// In addition to this file, the SourceCode directory must exist on the Agent in the directory VdedipAgent\<DedipServer_Main_Address>\<ownerId>\<appId>\Processes\<procId> prior to calling this function.
        /// CAUTION: All files in the CompiledSourceCode and Temp directories will be deleted if the compilation fails.
        /// </summary>
        public void CompileSourceFiles()
        {
            // Set first, so that a DeleteProcInfo for this app sees the compile as in progress.
            this.busy = true;
            this.proc = null;

            // Set process start up info.
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/C build.bat");
            // build.bat runs in SourceCode, so relative paths inside it resolve from there.
            startInfo.WorkingDirectory = this.procDirPath + @"\SourceCode";
            // Redirecting output and error requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;

            // Create and start process. Wait for maximum compile time for process to be completed. If process exceeded maximum
            // time alolwed for execution, kill all processes created by the command and throw an exception.
            try
            {
                // Check that the directory for intermediate and final results exist, and if there were results produced for 
                // previous compilations reset them.
                if (!Directory.Exists(this.procDirPath + @"\CompiledSourceCode"))
                    Directory.CreateDirectory(this.procDirPath + @"\CompiledSourceCode");
                else if (Directory.GetFiles(this.procDirPath + @"\CompiledSourceCode").Length != 0)
                    ResetDir("CompiledSourceCode");
                // Emptying Temp also empties the Output.txt and Errors.txt that this compile
                // appends to.
                if (!Directory.Exists(this.procDirPath + @"\Temp"))
                    Directory.CreateDirectory(this.procDirPath + @"\Temp");
                else if (Directory.GetFiles(this.procDirPath + @"\Temp").Length != 0)
                    ResetDir("Temp");

                // The handlers only fire once BeginOutputReadLine and BeginErrorReadLine are
                // called, so attaching them after Start loses no lines.
                this.proc = Process.Start(startInfo);
                // Output and errors go to their files as they arrive, so that neither pipe fills and the timeout holds.
                this.proc.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { this.AppendProcOutput("Output", e.Data); };
                this.proc.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { this.AppendProcOutput("Errors", e.Data); };
                this.proc.BeginOutputReadLine();
                this.proc.BeginErrorReadLine();
                // compileTimeOut is in milliseconds.
                this.proc.WaitForExit(Convert.ToInt32(ConfigurationSettings.AppSettings.Get("compileTimeOut")));

                // Once the process has exited, waits for the rest of its output.
                if (this.proc.HasExited)
                    this.proc.WaitForExit();

                if (!this.proc.HasExited)
                {
                    this.proc.Kill();
                    // Integer division: 600000 ms is reported as 10 minutes, 90000 ms as 1 minute.
                    throw new Exception("Source code compilation exceeded maximum compile time of " + (Convert.ToInt32(ConfigurationSettings.AppSettings.Get("compileTimeOut")) / 60000) + " minutes.");
                }
                // Any non-zero exit code counts as a failed compile, and the catch below empties
                // CompiledSourceCode and Temp.
                if (this.proc.ExitCode != 0)
                {
                    throw new Exception("Source code compilation process on Agent ended with an exitcode of " + this.proc.ExitCode);
                }
            }
            catch (Exception e)
            {
                // Cleanup of directories.
                if (Directory.GetFiles(this.procDirPath + @"\CompiledSourceCode").Length != 0)
                    ResetDir("CompiledSourceCode");
                if (Directory.GetFiles(this.procDirPath + @"\Temp").Length != 0)
                    ResetDir("Temp");
                throw e;
            }
            finally
            {
                // proc is still null when the failure came before Process.Start.
                if (this.proc != null)
                {
                    // Covers a failure between Start and the timeout check, so the process is not
                    // left running.
                    if (!this.proc.HasExited)
                    {
                        this.proc.Kill();
                    }
                    this.proc.Close();
                }
                // Cleared so that Proc never exposes a closed Process.
                this.proc = null;
                startInfo = null;
                // Cleared last, on every path.
                this.busy = false;
            }
        }

        /// <summary>
        /// Executes that process associated with this instance.
        /// Assumes that the specified process files are located in the structure VdedipAgent\<DedipServer_Main_Address>\<ownerId>\<appId>\Processes\<procId> on the Agent
        /// with the executables located in the Executables subdirectory and the appropriate run.bat file in it.
        /// CAUTION: All files in the Output and Temp directories will be deleted if the execution fails.
        /// </summary>
        public void RunProc()
        {
            // Runs as the body of ProcThread, so a failure is stored in error rather than thrown;
            // AgentProcManager.RunProc rethrows ProcError after Join.
            this.busy = true;
            this.aborted = false;
            this.proc = null;

            // Set process start up info.
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/C run.bat");
            startInfo.WorkingDirectory = this.procDirPath + @"\Executables";
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;

            // Create and start process. Wait for maximum execution time for process to be completed. If process exceeded maximum
            // time alolwed for execution, kill all processes created by the command and throw an exception.
            try
            {
                // Check that the directory for intermediate and final results exist, and if there were results produced for 
                // previous executions reset them.
                if (!Directory.Exists(this.procDirPath + @"\Output"))
                    Directory.CreateDirectory(this.procDirPath + @"\Output");
                else if (Directory.GetFiles(this.procDirPath + @"\Output").Length != 0)
                    ResetDir("Output");
                if (!Directory.Exists(this.procDirPath + @"\Temp"))
                    Directory.CreateDirectory(this.procDirPath + @"\Temp");
                else if (Directory.GetFiles(this.procDirPath + @"\Temp").Length != 0)
                    ResetDir("Temp");

                // startTime and endTime bracket the run in UTC; on a timeout endTime is taken
                // again after Kill.
                this.startTime = DateTime.UtcNow;
                this.proc = Process.Start(startInfo);
                // Output and errors go to their files as they arrive, so they can be read while the process runs.
                this.proc.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { this.AppendProcOutput("Output", e.Data); };
                this.proc.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { this.AppendProcOutput("Errors", e.Data); };
                this.proc.BeginOutputReadLine();
                this.proc.BeginErrorReadLine();
                // execTimeOut is in milliseconds, e.g. 1800000 is reported as 30 minutes.
                this.proc.WaitForExit(Convert.ToInt32(ConfigurationSettings.AppSettings.Get("execTimeOut")));
                this.endTime = DateTime.UtcNow;

                // Once the process has exited, waits for the rest of its output.
                if (this.proc.HasExited)
                    this.proc.WaitForExit();

                if (!this.proc.HasExited)
                {
                    this.proc.Kill();
                    this.endTime = DateTime.UtcNow;
                    // A timeout counts as aborted as well as an error, so AgentProcManager.RunProc
                    // drops the proc from agentProcs.
                    this.aborted = true;
                    throw new Exception("Process execution exceeded maximum execution time of " + (Convert.ToInt32(ConfigurationSettings.AppSettings.Get("execTimeOut")) / 60000) + " minutes.");
                }
                if (this.proc.ExitCode != 0)
                {
                    throw new Exception("Run process on Agent ended with an exitcode of " + this.proc.ExitCode);
                }
            }
            catch (Exception e)
            {
                // If the execution failed the exception needs to be stored so that the results can be reported back.
                // In case of a user initiated abort of the thread, the process is flagged as aborted.
                if (e.GetType() != typeof(ThreadAbortException))
                    this.error = e;
                else
                {
                    // A ThreadAbortException comes from AbortProc. The runtime raises it again at
                    // the end of this catch, and the finally block still runs and kills the
                    // process.
                    this.aborted = true;
                }

                // Cleanup of directories.
                if (Directory.GetFiles(this.procDirPath + @"\Output").Length != 0)
                    ResetDir("Output");
                if (Directory.GetFiles(this.procDirPath + @"\Temp").Length != 0)
                    ResetDir("Temp");
            }
            finally
            {
                // Killing here also covers an abort that arrived before the timeout check.
                if (this.proc != null)
                {
                    if (!this.proc.HasExited)
                    {
                        this.proc.Kill();
                    }
                    this.proc.Close();
                }
                this.proc = null;
                startInfo = null;
                this.busy = false;
            }
        }

        /// <summary>
        /// Deleting and recreating empties the directory, subdirectories included; a missing
        /// directory is left missing.
        /// </summary>
        public void ResetDir(string dirToReset)
        {
            String dirPath = this.procDirPath + @"\" + dirToReset;
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
                Directory.CreateDirectory(dirPath);
            }
        }

        /// <summary>
        /// Returns a DataTable representation of a processes directory.
        /// </summary>
        /// <param name="outputDir">The name of the process subdirectory the files of which will be returned in a DataTable.</param>
        /// <returns>A DataTable containing the names and contents of all the files in the specified directory.</returns>
        public DataTable GetProcFiles(string tableName, string outputDir)
        {
            DataRow dr;
            FileStream fs = null;
            // tableName names the DataTable, e.g. CompiledFiles or OutputFiles from the manager.
            DataTable dt = new DataTable(tableName);
            dt.Columns.Add(new DataColumn("FileName", typeof(System.String)));
            dt.Columns.Add(new DataColumn("FileLength", typeof(long)));
            dt.Columns.Add(new DataColumn("FileContent", typeof(byte[])));
            try
            {
                byte[] fileContent;
                // Only top-level files are listed; subdirectories are not descended into.
                String[] outputFiles = Directory.GetFiles(this.procDirPath + @"\" + outputDir);
                foreach (String file in outputFiles)
                {
                    dr = dt.NewRow();
                    fs = File.OpenRead(file);
                    // Each file is held whole in memory, so memory use grows with the total size
                    // of the directory.
                    fileContent = new Byte[fs.Length];
                    fs.Read(fileContent, 0, fileContent.Length);
                    dr["FileName"] = Path.GetFileName(fs.Name);
                    dr["FileLength"] = fs.Length;
                    dr["FileContent"] = fileContent;
                    // Each stream is closed before the next is opened. Closing a FileStream a
                    // second time does nothing, so the finally may close the last one again.
                    fs.Close();
                    dt.Rows.Add(dr);
                }
            }
            finally
            {
                // Close stream if failure to do so prior to any other exceptions, or clean up in case of success
                if (fs != null)
                {
                    fs.Close();
                }
                dr = null;
                fs = null;
            }

            return dt;
        }

        /// <summary>
        /// Returns the contents of a process output file.
        /// </summary>
        /// <param name="fileName">The name of the output file.</param>
        /// <returns>String containing the contents of the file.</returns>
        public String GetProcOutput(String fileName)
        {
            String fileContents;
            // Output and Errors live in Temp with .txt added, e.g. Temp\Errors.txt. OpenOrCreate
            // returns an empty string when nothing has been written yet, and FileShare.ReadWrite
            // allows reading while a run is still appending.
            String filePath = this.procDirPath + @"\Temp\" + fileName + ".txt";
            // Handle to read contents of the output file. Closed automatically when StreamReader closes.
            using (FileStream fileHandle = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader fileReader = new StreamReader(fileHandle))
                {
                    fileContents = fileReader.ReadToEnd();
                }
            }
            return fileContents;
        }

        /// <summary>
        /// Appends new output content to output files.
        /// </summary>
        /// <param name="fileName">The file to which to write the content.</param>
        /// <param name="content">The content to write in the specified file.</param>
        public void UpdateProcOutput(String fileName, String content)
        {
            String filePath = this.procDirPath + @"\Temp\" + fileName + ".txt";
            // content must not be null. An empty string writes nothing and does not create the
            // file.
            if (!content.Equals(""))
            {
                // No need to explicitly close file handles if closing the StreamWriter automatically closes them.
                using (FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // FileShare.Read lets GetProcOutput read while this append holds the file
                    // open.
                    using (StreamWriter fw = new StreamWriter(fs))
                    {
                        fw.Write(content);
                    }
                }
            }
        }

        /// <summary>
        /// Appends a line the running process wrote, on the reader's thread, where an exception would end the host.
        /// </summary>
        private void AppendProcOutput(String fileName, String line)
        {
            try
            {
                // A null line marks the end of the redirected stream and is skipped.
                if (line != null)
                    this.UpdateProcOutput(fileName, line + Environment.NewLine);
            }
            catch (Exception e)
            {
                // The NDC is per thread, so the proc's context is pushed here on the reader
                // thread.
                using (log4net.NDC.Push(this.ndcContext))
                    Global.Logger.Error("", e);
            }
        }

        /// <summary>
        /// Transfers the specified input or source files to the Agent as indicated and stores them in the appropriate structure.
        /// </summary>
        /// <param name="inputFiles">Indicates whether the set of files corresponds to input files.</param>
        /// <param name="ds">A dataset of files. Each table is expected to have data rows with a field named FileName and a field named FileContent.</param>
        public void TransferProcFiles(bool inputFiles, DataSet ds)
        {
            this.busy = true;

            String dirPath = this.procDirPath;
            try
            {
                if (inputFiles)
                {
                    // This instance comes from the app constructor, so input files go to the app's
                    // Input directory and are shared by its processes.
                    dirPath += @"\Input";
                    Directory.CreateDirectory(dirPath);
                }
                else // If source files
                {
                    // All process subdirectories are created up front; CreateDirectory does
                    // nothing for a directory that already exists.
                    Directory.CreateDirectory(dirPath + @"\SourceCode");
                    Directory.CreateDirectory(dirPath + @"\CompiledSourceCode");
                    Directory.CreateDirectory(dirPath + @"\Executables");
                    Directory.CreateDirectory(dirPath + @"\Output");
                    Directory.CreateDirectory(dirPath + @"\Temp");
                    if (this.interactive)
                    {
                        // Interactive procs get an empty request file. Close releases the handle
                        // so the process can write the file.
                        File.Create(dirPath + @"\Temp\" + @"InputRequest" + this.procId + ".xml").Close();
                    }
                }
                // Each table's name picks the target folder in SaveFile.
                for (int i = 0; i < ds.Tables.Count; i++)
                {
                    DataTable dt = ds.Tables[i];
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        SaveFile(dirPath, dt.TableName, dt.Rows[j]);
                    }
                }
            }
            finally
            {
                this.busy = false;
            }
        }

        /// <summary>
        /// Saves a single file to the specified directory. The data row must contain a field containing the file name and a field containing the file contents.
        /// </summary>
        /// <param name="folderPath">The path to where the file should be stored. The file should not yet exist and its directory structure should be present.</param>
        /// <param name="fileType">The fileType correspondt tho the table name corresponding to the file</param>
        /// <param name="row">The DataRow containing the file name and contents.</param>
        private void SaveFile(String folderPath, String fileType, DataRow row)
        {
            // Columns are taken by position: 0 holds the file name and 1 the content.
            String fileName = (String)row[0];
            byte[] fileContent = (byte[])row[1];
            switch (fileType)
            {
                case "InputFiles":
                    folderPath = CombineInside(folderPath, fileName);
                    break;
                case "SourceFiles":
                    folderPath = CombineInside(folderPath + @"\SourceCode", fileName);
                    break;
                case "ExecutableFiles":
                    folderPath = CombineInside(folderPath + @"\Executables", fileName);
                    break;

            }

            // File.Create replaces an existing file of the same name.
            using (FileStream fs = File.Create(folderPath, 1024))
            {
                fs.Write(fileContent, 0, fileContent.Length);
            }
        }

        /// <summary>
        /// Rejects a fileName that resolves outside baseDir, e.g. "..\x" or an absolute path.
        /// fullBase ends with a separator, so base "C:\a\Out" does not accept "C:\a\Output2\f". The
        /// length check rejects names such as "." that resolve to baseDir itself.
        /// </summary>
        private static String CombineInside(String baseDir, String fileName)
        {
            String filePath = baseDir + @"\" + fileName;
            String fullBase = Path.GetFullPath(baseDir + @"\");
            String fullPath = Path.GetFullPath(filePath);
            // The comparison ignores case, as Windows paths do.
            if (fullPath.Length <= fullBase.Length || String.Compare(fullPath, 0, fullBase, 0, fullBase.Length, true, CultureInfo.InvariantCulture) != 0)
                throw new ArgumentException("File name '" + fileName + "' resolves outside of the target directory.");
            return filePath;
        }

        /// <summary>
        /// Copies the output files named in the first table of intermediateFilesDS (field FileName) into destNodePath.
        /// A named file that the process did not produce fails the forwarding.
        /// </summary>
        public void ForwardOutputFiles(string destNodePath, DataSet intermediateFilesDS)
        {
            this.busy = true;
            try
            {
                // Creates the whole destNodePath if it is missing.
                Directory.CreateDirectory(destNodePath);
                foreach (DataRow row in intermediateFilesDS.Tables[0].Rows)
                {
                    String fileName = (String)row["FileName"];
                    // Both the source and the destination name go through CombineInside.
                    String filePath = CombineInside(this.procDirPath + @"\Output", fileName);
                    if (!File.Exists(filePath))
                        throw new FileNotFoundException("Intermediate file '" + fileName + "' was not produced by the process.", fileName);
                    // Overwriting replaces copies left by an earlier forwarding. Files copied
                    // before a failing name stay in place.
                    File.Copy(filePath, CombineInside(destNodePath, fileName), true);
                }
            }
            finally
            {
                this.busy = false;
            }
        }
        #endregion
    }
}
