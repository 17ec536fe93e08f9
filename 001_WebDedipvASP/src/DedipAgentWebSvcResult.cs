/*
 * Result types the agent's web service returns, all derived from DedipAgentWebSvcResult, so one
 * declared type can carry either a result or an error.
 */
namespace WebDedip_vASP {

    using System;
    using System.Data;

    public class DedipAgentWebSvcResult {
        public DedipAgentWebSvcResult () {}
    }
    
    public class Error : DedipAgentWebSvcResult {
        public DateTime UtcDateTimeExceptionOccurred;
        public String ExceptionThatOccurred;
        
        public Error () {}

        public Error (DateTime dateTime, Exception e) {
            this.UtcDateTimeExceptionOccurred = dateTime;
            // Only the message text is kept, together with the time passed in, rather than the
            // exception object itself.
            this.ExceptionThatOccurred = e.Message;
        }
    }

    public class _Error : DedipAgentWebSvcResult {
        public DateTime UtcDateTimeExceptionOccurred;
        public Exception ExceptionThatOccurred;
        
        public _Error ()
        {}
    }

    public class ProcFilesAndOutput : DedipAgentWebSvcResult {
        public String Output;
        public String Errors;
        /// <summary>
        /// Filled by AgentProcManager with one row per file in FileName, FileLength and FileContent
        /// columns, in a table named CompiledFiles after a build or OutputFiles after a run.
        /// </summary>
        public DataTable ProcFiles;
    
        public ProcFilesAndOutput ()
        {}
    }
    
    public class Animal
    {
        public int legs = 0;
    }
    
    public class Mammal : Animal
    {
        public int nipples = 0;
    }
}
