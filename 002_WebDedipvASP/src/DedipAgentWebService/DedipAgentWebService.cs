/*
 * Client proxy for an agent's SOAP web service. Each web method has a blocking form built on
 * Invoke and a Begin/End pair built on BeginInvoke and EndInvoke, and all three forms send the
 * same argument array under the same method name. Replies are reshaped before the caller sees
 * them. Methods declared to return object[] pass their return value through ToError, which swaps a
 * message string at index 1 for an Exception. Methods returning object pass it through ToResult,
 * which turns a deserialized AgentError into an ExceptionInfo. Every callback given to a Begin
 * method is first wrapped by Guard, so an exception it throws is logged instead of escaping on the
 * completing thread.
 */
namespace WebDedip_vASP.DedipAgentWebService {

    #pragma warning disable 1591

    /// <summary>
    /// Web reference to the agent's DedipAgentWebService.asmx, with the web methods the server calls.
    /// An agent reports a failure as [0] the time and [1] the error's message, or as an Error result;
    /// the End methods hand them on as the Exception and ExceptionInfo the callers read.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="DedipAgentWebServiceSoap", Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(object[]))]
    public class DedipAgentWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {

        /// <remarks/>
        public DedipAgentWebService() {
            // Default endpoint set by the constructor. The base class sends each call to whatever
            // Url holds at call time, so a caller that must reach a different agent has to assign
            // Url before the first call.
            this.Url = "http://localhost/DedipAgent1/DedipAgentWebService.asmx";
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/TransferInputFiles", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] TransferInputFiles(int ownerId, int appId, System.Data.DataSet ds) {
            // Invoke finds this method's SOAP attribute by the name given and serializes the
            // arguments in array order as the wrapped request's elements. It then blocks until the
            // reply arrives. A SOAP fault or transport failure comes back as an exception rather
            // than as a result.
            object[] results = this.Invoke("TransferInputFiles", new object[] {ownerId, appId, ds});
            // Index 0 of the reply array is the web method's return value; the method has no out
            // parameters, so nothing else is read.
            return ToError(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginTransferInputFiles(int ownerId, int appId, System.Data.DataSet ds, System.AsyncCallback callback, object asyncState) {
            // The call starts and returns at once. The wrapped callback, if any, runs when the
            // reply arrives, and asyncState is handed back through the IAsyncResult for use with
            // the End method.
            return this.BeginInvoke("TransferInputFiles", new object[] {ownerId, appId, ds}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object[] EndTransferInputFiles(System.IAsyncResult asyncResult) {
            // EndInvoke waits if the reply has not arrived yet and rethrows any failure of the
            // call, so the same exceptions as in the blocking form surface here. The result then
            // goes through the same ToError step, which keeps the results of both forms alike.
            object[] results = this.EndInvoke(asyncResult);
            return ToError(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/TransferProcFiles", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] TransferProcFiles(int ownerId, int appId, int procId, System.Data.DataSet ds, bool procInteractive) {
            object[] results = this.Invoke("TransferProcFiles", new object[] {ownerId, appId, procId, ds, procInteractive});
            return ToError(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginTransferProcFiles(int ownerId, int appId, int procId, System.Data.DataSet ds, bool procInteractive, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TransferProcFiles", new object[] {ownerId, appId, procId, ds, procInteractive}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object[] EndTransferProcFiles(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToError(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/CompileSourceFiles", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Xml.Serialization.XmlIncludeAttribute(typeof(ProcFilesAndOutput))]
        [System.Xml.Serialization.XmlIncludeAttribute(typeof(AgentError))]
        public object CompileSourceFiles(int procId) {
            // The XmlInclude attributes on this method let the serializer read the reply as either
            // a ProcFilesAndOutput or an AgentError (serialized under the name Error). The caller
            // must therefore test which type it received after ToResult has run.
            object[] results = this.Invoke("CompileSourceFiles", new object[] {procId});
            // An AgentError reply is replaced by an ExceptionInfo here; a ProcFilesAndOutput, a
            // null or any other value is returned unchanged.
            return ToResult(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginCompileSourceFiles(int procId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CompileSourceFiles", new object[] {procId}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object EndCompileSourceFiles(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToResult(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RunProc", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Xml.Serialization.XmlIncludeAttribute(typeof(ProcFilesAndOutput))]
        [System.Xml.Serialization.XmlIncludeAttribute(typeof(AgentError))]
        public object RunProc(int procId, bool forwardOutputFiles) {
            // Shares the result handling of CompileSourceFiles: the caller gets back a
            // ProcFilesAndOutput, an ExceptionInfo made from an AgentError, or null when the reply
            // carried no value.
            object[] results = this.Invoke("RunProc", new object[] {procId, forwardOutputFiles});
            return ToResult(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginRunProc(int procId, bool forwardOutputFiles, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("RunProc", new object[] {procId, forwardOutputFiles}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object EndRunProc(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToResult(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ForwardOutputFiles", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] ForwardOutputFiles(int procId, string destNodePath, System.Data.DataSet intermediateFilesDS) {
            // The DataSet is serialized into the SOAP body together with the destination path, so
            // the number of rows it holds sets the size of the request.
            object[] results = this.Invoke("ForwardOutputFiles", new object[] {procId, destNodePath, intermediateFilesDS});
            return ToError(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginForwardOutputFiles(int procId, string destNodePath, System.Data.DataSet intermediateFilesDS, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ForwardOutputFiles", new object[] {procId, destNodePath, intermediateFilesDS}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object[] EndForwardOutputFiles(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToError(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetProcOutput", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] GetProcOutput(int procId, bool getErrors) {
            // Like the other object[] calls, only element 1 is converted; element 0 and any later
            // elements reach the caller exactly as they were deserialized.
            object[] results = this.Invoke("GetProcOutput", new object[] {procId, getErrors});
            return ToError(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginGetProcOutput(int procId, bool getErrors, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetProcOutput", new object[] {procId, getErrors}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object[] EndGetProcOutput(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToError(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetProcFilesAndOutput", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Xml.Serialization.XmlIncludeAttribute(typeof(ProcFilesAndOutput))]
        [System.Xml.Serialization.XmlIncludeAttribute(typeof(AgentError))]
        public object GetProcFilesAndOutput(int procId, bool buildOutput) {
            object[] results = this.Invoke("GetProcFilesAndOutput", new object[] {procId, buildOutput});
            return ToResult(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginGetProcFilesAndOutput(int procId, bool buildOutput, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetProcFilesAndOutput", new object[] {procId, buildOutput}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object EndGetProcFilesAndOutput(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToResult(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/SuspendProc", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] SuspendProc(int procId) {
            // Suspend, resume and abort send only the process id and share the object[] reply
            // handling of the file transfer calls.
            object[] results = this.Invoke("SuspendProc", new object[] {procId});
            return ToError(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginSuspendProc(int procId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("SuspendProc", new object[] {procId}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object[] EndSuspendProc(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToError(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ResumeProc", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] ResumeProc(int procId) {
            object[] results = this.Invoke("ResumeProc", new object[] {procId});
            return ToError(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginResumeProc(int procId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ResumeProc", new object[] {procId}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object[] EndResumeProc(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToError(results[0]);
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/AbortProc", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] AbortProc(int procId) {
            object[] results = this.Invoke("AbortProc", new object[] {procId});
            return ToError(results[0]);
        }

        /// <remarks/>
        public System.IAsyncResult BeginAbortProc(int procId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("AbortProc", new object[] {procId}, Guard(callback), asyncState);
        }

        /// <remarks/>
        public object[] EndAbortProc(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ToError(results[0]);
        }

        // A callback runs on a pool thread, where an exception it lets out would end the host.
        private static System.AsyncCallback Guard(System.AsyncCallback callback) {
            // A null callback stays null, so BeginInvoke gets no callback at all rather than a
            // wrapper that would call null.
            if (callback == null)
                return null;
            // The wrapper passes the same IAsyncResult on to the caller's callback, so the
            // caller's End method works on it as usual.
            return delegate(System.IAsyncResult ar) {
                try {
                    callback(ar);
                }
                catch (System.Exception e) {
                    using (log4net.NDC.Push("")) {
                        // The exception is logged and then dropped, so neither the callback nor
                        // the code that started the call learns of it. Code that must react to a
                        // failure inside a callback has to handle that failure itself.
                        Global.Logger.Error("Error in an agent call's callback.", e);
                    }
                }
            };
        }

        /// <summary>
        /// Converts an object[] reply in place when it has at least two elements and element 1 is a
        /// string: that string becomes the message of a new Exception. For example, { t, "disk
        /// full" } becomes { t, Exception("disk full") }. A null reply, a shorter array, or one
        /// whose element 1 is not a string is returned untouched, so a second call on the same
        /// array changes nothing.
        /// </summary>
        private static object[] ToError(object result) {
            // The cast throws InvalidCastException if the deserialized return value is not an
            // object array; null passes through the cast.
            object[] err = (object[])result;
            if (err != null && err.Length > 1 && err[1] is string)
                err[1] = new System.Exception((string)err[1]);
            return err;
        }

        /// <summary>
        /// Only an AgentError is changed: its UTC time and its message become an ExceptionInfo
        /// holding a new Exception with that message. The agent's own exception type and stack
        /// trace are not carried over, only the text.
        /// </summary>
        private static object ToResult(object result) {
            AgentError err = result as AgentError;
            if (err != null)
                return new ExceptionInfo(err.UtcDateTimeExceptionOccurred, new System.Exception(err.ExceptionThatOccurred));
            return result;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute("Error", Namespace="http://tempuri.org/")]
    public class AgentError {
        /// <summary>
        /// Filled by the XML serializer from the reply's Error element. Fields are matched by name,
        /// so renaming either field stops agent failures from being deserialized.
        /// </summary>
        public System.DateTime UtcDateTimeExceptionOccurred;
        public string ExceptionThatOccurred;
    }

    #pragma warning restore 1591
}
