namespace Velvavel.Twain.SL.TwainServiceReference {
    
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Name="Source", Namespace="http://schemas.datacontract.org/2004/07/Velvavel.Twain.Service")]
    public partial class Source {
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Name="CapEnum", Namespace="http://schemas.datacontract.org/2004/07/Velvavel.Twain.Service")]
    public partial class CapEnum {
    }
}
