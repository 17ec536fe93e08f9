/*
 * SOAP client for the DedipServer web service, with three operations: Ping, GetProcInfo and
 * TransferInputRequest. Each has a blocking method and a Begin/End pair for asynchronous calls.
 * Each call sends its arguments as an object array tagged with the operation name, then casts the
 * first element of the reply to the return type. The agent calls GetProcInfo through
 * DedipServerWebServiceProxy when it meets a procId it does not hold. It calls
 * TransferInputRequest when an interactive process writes an input request.
 */
namespace WebDedip_vASP.DedipServerWebService {

    #pragma warning disable 1591

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="DedipServerWebServiceSoap", Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(object[]))]
    public class DedipServerWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public DedipServerWebService() {
            // Default endpoint; a caller that reaches another DedipServer has to set Url before
            // invoking.
            this.Url = "http://localhost/DedipServer/DedipServerWebService.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/Ping", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool Ping() {
            // Ping has no arguments, so an empty array is sent.
            object[] results = this.Invoke("Ping", new object[0]);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginPing(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Ping", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public bool EndPing(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetProcInfo", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] GetProcInfo(int procId) {
            object[] results = this.Invoke("GetProcInfo", new object[] {
                        procId});
            // AgentProc.Create reads element 0 as ownerId, 1 as appId and 2 as whether the process
            // is interactive; fewer elements or other types fail its casts.
            return ((object[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetProcInfo(int procId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetProcInfo", new object[] {
                        procId}, callback, asyncState);
        }
        
        /// <remarks/>
        public object[] EndGetProcInfo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((object[])(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/TransferInputRequest", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] TransferInputRequest(System.DateTime timeoutDate, int appId, int procId, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] inputRequestContent) {
            // The agent sends DateTime.UtcNow plus inputRequestTimeOut as timeoutDate and sets the
            // HTTP timeout to that wait plus generalTimeOut, so the call can outlast the user's
            // wait; a null reply leads to an empty InputValues file.
            object[] results = this.Invoke("TransferInputRequest", new object[] {
                        timeoutDate,
                        appId,
                        procId,
                        inputRequestContent});
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginTransferInputRequest(System.DateTime timeoutDate, int appId, int procId, byte[] inputRequestContent, System.AsyncCallback callback, object asyncState) {
            // Returns at once; EndTransferInputRequest blocks until the reply arrives and rethrows
            // any failure of the call.
            return this.BeginInvoke("TransferInputRequest", new object[] {
                        timeoutDate,
                        appId,
                        procId,
                        inputRequestContent}, callback, asyncState);
        }
        
        /// <remarks/>
        public byte[] EndTransferInputRequest(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((byte[])(results[0]));
        }
    }

    #pragma warning restore 1591
}
