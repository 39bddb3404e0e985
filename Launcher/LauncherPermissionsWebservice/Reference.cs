/*
 * Defines the data contracts and the WCF client proxy for the launcher permissions service.
 * GetPermissions sends a customer id over the client channel, and the DataContractSerializer fills
 * a PermissionsList whose Permissions array holds Key and Value string pairs; IsBlackListed
 * returns a single bool. Both contract classes keep unknown incoming members in ExtensionData and
 * raise PropertyChanged when a property receives a different reference. The contract names and
 * namespaces make up the wire format and must match the service, so renaming a class or a data
 * member changes what is sent and received.
 */
namespace Launcher.LauncherPermissionsWebservice {
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="PermissionsList", Namespace="http://schemas.datacontract.org/2004/07/Iris.Aurora.OnPremise.WBList.Webservice" +
        "")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class PermissionsList : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Holds members the service sent that this contract does not declare, so they survive if
        /// the object is serialized again; binary serialization skips it.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// May be absent from the payload, in which case Permissions stays null rather than
        /// becoming an empty array.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private Launcher.LauncherPermissionsWebservice.PermissionKeyValuePair[] PermissionsField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Launcher.LauncherPermissionsWebservice.PermissionKeyValuePair[] Permissions {
            get {
                return this.PermissionsField;
            }
            set {
                // Compares references, not contents: reassigning the same array instance raises
                // nothing, while an equal but separate array still raises Permissions.
                if ((object.ReferenceEquals(this.PermissionsField, value) != true)) {
                    this.PermissionsField = value;
                    this.RaisePropertyChanged("Permissions");
                }
            }
        }
        
        /// <summary>
        /// Raised only from the data member setters; ExtensionData changes raise nothing.
        /// </summary>
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="PermissionKeyValuePair", Namespace="http://schemas.datacontract.org/2004/07/Iris.Aurora.OnPremise.WBList.Webservice" +
        "")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class PermissionKeyValuePair : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [global::System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// Key and Value are both optional on the wire and stay null when omitted.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string KeyField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ValueField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Key {
            get {
                return this.KeyField;
            }
            set {
                // Reference test again: an equal string held in a different instance still raises
                // Key, while the same instance does not.
                if ((object.ReferenceEquals(this.KeyField, value) != true)) {
                    this.KeyField = value;
                    this.RaisePropertyChanged("Key");
                }
            }
        }
        
        /// <remarks/>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Value {
            get {
                return this.ValueField;
            }
            set {
                if ((object.ReferenceEquals(this.ValueField, value) != true)) {
                    this.ValueField = value;
                    this.RaisePropertyChanged("Value");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LauncherPermissionsClient : System.ServiceModel.ClientBase<Launcher.LauncherPermissionsWebservice.ILauncherPermissions>, Launcher.LauncherPermissionsWebservice.ILauncherPermissions {
        
        /// <remarks/>
        public LauncherPermissionsClient() {
        }
        
        /// <remarks/>
        public LauncherPermissionsClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public LauncherPermissionsClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public LauncherPermissionsClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public LauncherPermissionsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        public Launcher.LauncherPermissionsWebservice.PermissionsList GetPermissions(string customerId) {
            // Forwards to the channel, which opens on first use; communication errors and service
            // faults propagate to the caller.
            return base.Channel.GetPermissions(customerId);
        }
        
        /// <remarks/>
        public bool IsBlackListed(string customerId) {
            // Uses the same channel as GetPermissions; the bool is taken directly from the service
            // response.
            return base.Channel.IsBlackListed(customerId);
        }
    }
}
