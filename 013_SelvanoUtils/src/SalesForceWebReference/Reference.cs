#pragma warning disable 1591

namespace Selvano.Utils.SalesForceWebReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public enum Article {
        
        None,
        
        Indefinite,
        
        Definite,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public enum CaseType {
        
        Nominative,
        
        Accusative,
        
        Genitive,
        
        Dative,
        
        Inessive,
        
        Elative,
        
        Illative,
        
        Adessive,
        
        Ablative,
        
        Allative,
        
        Essive,
        
        Translative,
        
        Partitive,
        
        Objective,
        
        Subjective,
        
        Instrumental,
        
        Prepositional,
        
        Locative,
        
        Vocative,
        
        Sublative,
        
        Superessive,
        
        Delative,
        
        Causalfinal,
        
        Essiveformal,
        
        Termanative,
        
        Distributive,
        
        Ergative,
        
        Adverbial,
        
        Abessive,
        
        Comitative,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public enum AppMenuType {
        
        AppSwitcher,
        
        Salesforce1,
        
        NetworkTabs,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public enum ComponentInstancePropertyTypeEnum {
        
        decorator,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public enum EmailPriority {
        
        Highest,
        
        High,
        
        Normal,
        
        Low,
        
        Lowest,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public enum DebugLevel {
        
        None,
        
        DebugOnly,
        
        Db,
        
        Profiling,
        
        Callout,
        
        Detail,
    }
}

#pragma warning restore 1591
