namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.CollectionDataContractAttribute(Name="SimpleDataTable.ColumnCollection", Namespace="http://www.selvano.com/ns/", ItemName="Column")]
    [System.SerializableAttribute()]
    public class SimpleDataTableColumnCollection : System.Collections.Generic.List<Selvano.Utils.SimpleDataTable.Column> {
    }
}
