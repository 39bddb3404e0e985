/*
 * WCF client for the data-collection service that receives the launcher's usage data, in the
 * style of the LauncherPermissionsWebservice proxy. It is built from the datacollectorurl setting
 * and sends one DataArgs per UploadData call; communication errors reach the caller.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Launcher.Model
{
    [DataContract]
    public class DataArgs
    {
        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string DefaultBrowser { get; set; }

        [DataMember]
        public string LauncherVersion { get; set; }

        [DataMember]
        public string PlatformOS { get; set; }

        [DataMember]
        public bool MigrasyncInitialised { get; set; }

        [DataMember]
        public string[] OnPremiseProductsInstalled { get; set; }

        [DataMember]
        public DataKeyValuePair[] DataList { get; set; }
    }

    [DataContract]
    public class DataKeyValuePair
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    [ServiceContract(ConfigurationName = "Launcher.Model.IDataCollectorService")]
    public interface IDataCollectorService
    {
        [OperationContract]
        void UploadData(DataArgs data);
    }

    public class DataCollectorService : ClientBase<IDataCollectorService>, IDataCollectorService
    {
        /// <summary>
        /// A basic HTTP binding, with transport security when the address is https.
        /// </summary>
        public DataCollectorService(string url)
            : base(new BasicHttpBinding(url.StartsWith(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None),
                   new EndpointAddress(url))
        {
        }

        public void UploadData(DataArgs data)
        {
            base.Channel.UploadData(data);
        }
    }
}
