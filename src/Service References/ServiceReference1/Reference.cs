//------------------------------------------------------------------------------
// The client proxy of the conversion server, in the layout of a service reference:
// the data contract, the service contract with the operations the program calls,
// and the client. The endpoint and binding are in App.config.
//------------------------------------------------------------------------------

namespace HTML2PDFCSCL.ServiceReference1 {
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="JobResult", Namespace="http://tempuri.org/")]
    public partial class JobResult : object {
        
        /// <summary>
        /// Unnamed data members go on the wire under their property names in the contract's
        /// namespace, so JobGuid and PageCount must match the server's contract.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string JobGuid { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PageCount { get; set; }
    }
    
    /// <summary>
    /// ConfigurationName is the contract name that the endpoint entry in the config refers to, and
    /// the parameterless constructor below finds its endpoint through it.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference1.IWSTService2")]
    public interface IWSTService2 {
        
        /// <summary>
        /// The Action strings route each message to the server's operation, so they must stay equal
        /// to the server's.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTService2/GetServerVersion", ReplyAction="http://tempuri.org/IWSTService2/GetServerVersionResponse")]
        string GetServerVersion();
        
        /// <summary>
        /// The returned JobGuid is the key that GetStatus and DownloadResult take.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTService2/UploadJobEx8", ReplyAction="http://tempuri.org/IWSTService2/UploadJobEx8Response")]
        HTML2PDFCSCL.ServiceReference1.JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTService2/GetStatus", ReplyAction="http://tempuri.org/IWSTService2/GetStatusResponse")]
        int GetStatus(string jobGuid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTService2/DownloadResult", ReplyAction="http://tempuri.org/IWSTService2/DownloadResultResponse")]
        byte[] DownloadResult(string jobGuid, int index, bool temp);
    }
    
    public partial class WSTService2Client : System.ServiceModel.ClientBase<HTML2PDFCSCL.ServiceReference1.IWSTService2>, HTML2PDFCSCL.ServiceReference1.IWSTService2 {
        
        // Mono's client opens its channel and fills its serializer caches on first use without
        // a lock, so calls from the worker threads take turns.
        private readonly object callLock = new object();
        
        /// <summary>
        /// Takes the endpoint address and binding from the config; the channel itself is made on
        /// the first use of base.Channel.
        /// </summary>
        public WSTService2Client() {
        }
        
        /// <summary>
        /// Every operation takes the same callLock, so only one call is in flight at a time across
        /// all threads, and a long upload or download holds up the other jobs' status calls until
        /// it ends.
        /// </summary>
        public string GetServerVersion() {
            lock (callLock) {
                return base.Channel.GetServerVersion();
            }
        }
        
        /// <summary>
        /// The whole document travels in data as one byte array, so an upload holds the lock for
        /// its full transfer.
        /// </summary>
        public HTML2PDFCSCL.ServiceReference1.JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data) {
            lock (callLock) {
                return base.Channel.UploadJobEx8(ext, settingsName, gfiName, maxPages, additionalOutput, label, priority, data);
            }
        }
        
        public int GetStatus(string jobGuid) {
            lock (callLock) {
                return base.Channel.GetStatus(jobGuid);
            }
        }
        
        public byte[] DownloadResult(string jobGuid, int index, bool temp) {
            lock (callLock) {
                return base.Channel.DownloadResult(jobGuid, index, temp);
            }
        }
    }
}
