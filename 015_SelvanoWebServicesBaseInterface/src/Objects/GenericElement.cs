using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface.Objects
{
    /// <summary>
    /// A node of a query result: a named element with child elements. A <see cref="ResultSet"/>
    /// holds <see cref="ResultObject"/> rows, a row holds <see cref="Property"/> values, and a
    /// property may hold <see cref="Element"/>s whose attributes are <see cref="ValueElement"/>s.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    [KnownType(typeof(ValueElement))]
    [KnownType(typeof(Property))]
    [KnownType(typeof(Element))]
    [KnownType(typeof(ResultObject))]
    [KnownType(typeof(ResultSet))]
    public class GenericElement
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<GenericElement> ChildElements { get; set; }
    }

    /// <summary>
    /// A named value.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ValueElement : GenericElement
    {
        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// One attribute of a result row: its name and value as text, and for a list-valued attribute
    /// its items as child <see cref="Element"/>s.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class Property : ValueElement
    {
    }

    /// <summary>
    /// An item of a list-valued property, described by its attributes (id, value, label...).
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class Element : GenericElement
    {
        [DataMember]
        public List<ValueElement> Attributes { get; set; }
    }

    /// <summary>
    /// One row of a query result: the object's id, its properties as child elements.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ResultObject : GenericElement
    {
        [DataMember]
        public string Id { get; set; }
    }

    /// <summary>
    /// Result of <see cref="IService.QueryObjects"/>: the rows as child elements and their count.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ResultSet : GenericElement
    {
        [DataMember]
        public int TotalResultsReturned { get; set; }
    }
}
