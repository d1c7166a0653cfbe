namespace Velvavel.Twain.SL.UploadServiceReference {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="UploadServiceReference.IUploadService")]
    public interface IUploadService {
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IUploadService/Upload", ReplyAction="http://tempuri.org/IUploadService/UploadResponse")]
        System.IAsyncResult BeginUpload(byte[] stream, System.AsyncCallback callback, object asyncState);
        
        string EndUpload(System.IAsyncResult result);
    }
}
