namespace IBardService.IPC {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="HostingProcessState", Namespace="http://schemas.datacontract.org/2004/07/iBard24.Bootstrapper.Service")]
    public enum HostingProcessState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Idle = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Downloading = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Activating = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        VActivated = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MActivated = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        VersionAvaliable = 6,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService", ConfigurationName="IPC.HostingProcessService")]
    public interface HostingProcessService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/set_AutoDownload", ReplyAction="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/set_AutoDownloadResponse")]
        void set_AutoDownload(bool value);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/get_AutoDownload", ReplyAction="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/get_AutoDownloadResponse")]
        bool get_AutoDownload();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/get_MajorUpgradePath", ReplyAction="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/get_MajorUpgradePathResponse")]
        string get_MajorUpgradePath();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/RequestRestart")]
        void RequestRestart();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/RestartNow")]
        void RestartNow();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/CheckAndDownloadNow")]
        void CheckAndDownloadNow();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/GetState", ReplyAction="http://schemas.dalnerix.pl/2012/05/iBard24/hostingProcessService/HostingProcessServi" +
            "ce/GetStateResponse")]
        AutoUpdaterState GetState();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="AutoUpdaterState", Namespace="http://schemas.datacontract.org/2004/07/iBard24.Bootstrapper.Service")]
    public partial class AutoUpdaterState : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int DownloadProgress { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NewestVersion { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public HostingProcessState State { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class HostingProcessServiceClient : System.ServiceModel.ClientBase<HostingProcessService> {
        
        public HostingProcessServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public bool AutoDownload {
            get { return base.Channel.get_AutoDownload(); }
            set { base.Channel.set_AutoDownload(value); }
        }
        
        public string MajorUpgradePath {
            get { return base.Channel.get_MajorUpgradePath(); }
        }
        
        public void RequestRestart() {
            base.Channel.RequestRestart();
        }
        
        public void RestartNow() {
            base.Channel.RestartNow();
        }
        
        public void CheckAndDownloadNow() {
            base.Channel.CheckAndDownloadNow();
        }
        
        public AutoUpdaterState GetState() {
            return base.Channel.GetState();
        }
    }
}
