using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Selvano.Utils.ObjectQuery
{
	/// <summary>
	/// QueryPropertyWithParameters represents one property with parameters that you wan to retrieve from an object
	/// </summary> 
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryPropertyWithParameters
	{
		[DataMember]
		public string Name;

		[DataMember]
		public IDictionary<string, string> Parameters;
	}

	/// <summary>
	/// QueryProperty designates one property of an object in query.
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	[KnownType(typeof(QueryPropertyString))]
	[KnownType(typeof(QueryPropertyInteger))]
	[KnownType(typeof(QueryPropertyTableColumn))]
	[KnownType(typeof(QueryPropertyTableColumn.RowValue))]
	[KnownType(typeof(QueryPropertyPropertiesCollection))]
	[KnownType(typeof(QueryPropertyObjectIdentifierArray))]
	[KnownType(typeof(QueryPropertyArray))]
	[KnownType(typeof(QueryPropertyWithParameters))]
	public abstract class QueryProperty
	{
		#region  Constants
		private const string PropertyNamePrefixCustom = "custom_";
		private const string PropertyNameTemplateCustom = "custom_{0}";
		/// <summary>
		/// Class of the properties that show the object's own custom attributes.
		/// </summary>
		public const string CategoryCustom = "custom";
		#endregion
		/// <summary>
		/// Name of the property
		/// </summary>
		[DataMember]
		public string Name;

		/// <summary>
		/// Pretty name of the property (visible name)
		/// </summary>
		private string prettyName;
		/// <summary>
		/// Pretty name of the property (visible name)
		/// </summary>
		[DataMember]
		public string PrettyName
		{
			// When no pretty name was set, the raw Name is returned, so serialization writes Name
			// in both fields.
			get { return prettyName ?? Name; }
			set { prettyName = value; }
		}

		#region Helpers
		/// <summary>
		/// Check that property name is custom property or not
		/// </summary>
		/// <returns>True if name is custom property name. Sets propertyId variable with the name part</returns>
		public static bool IsCustomPropertyName(string propertyName, out string propertyId)
		{
			// A null propertyName throws here rather than returning false.
			if (propertyName.StartsWith(PropertyNamePrefixCustom))
			{
				// For "custom_Total", propertyId becomes "Total"; the match is case sensitive and
				// culture sensitive because no StringComparison is passed.
				propertyId = propertyName.Substring(PropertyNamePrefixCustom.Length);
				return true;
			}
			propertyId = null;
			return false;
		}

		/// <summary>
		/// Convert pretty name to custom property
		/// </summary>
		public static string ConvertToCustomPropertyName(string prettyName)
		{
			// Keep the template's literal text equal to PropertyNamePrefixCustom, or names built
			// here will fail IsCustomPropertyName.
			return string.Format(PropertyNameTemplateCustom, Functions.ConvertToScriptName(prettyName));
		}
		#endregion

		/// <summary>
		/// String representation of the value
		/// </summary>
		public string StringValue { get { return GetStringValue(); } private set { } }

		/// <summary>
		/// String representation of the value
		/// </summary>
		protected abstract string GetStringValue();
	}

	/// <summary>
	/// Designates string property
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryPropertyString : QueryProperty
	{
		/// <summary>
		/// Value of the property
		/// </summary>
		[DataMember]
		public string Value;

		/// <summary>
		/// Returns null when Value is null.
		/// </summary>
		protected override string GetStringValue()
		{
			return Value;
		}
	}

	/// <summary>
	/// Designates integer property
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryPropertyInteger : QueryProperty
	{
		/// <summary>
		/// Value of the property
		/// </summary>
		[DataMember]
		public Int32 Value;

		/// <summary>
		/// String representation of the value
		/// </summary>
		protected override string GetStringValue()
		{
			// Invariant culture keeps the text the same on every machine, for example -1234
			// becomes "-1234" with no group separators.
			return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
	/// <summary>
	/// Designates table column property return type type
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryPropertyTableColumn : QueryProperty
	{
		/// <summary>
		/// Value of the property
		/// </summary>
		[DataMember]
		public IEnumerable<RowValue> Value;

		/// <summary>
		/// String representation of the value
		/// </summary>
		protected override string GetStringValue()
		{
			// A column of rows has no single text form, so reading StringValue on this type always
			// throws.
			throw UnsupportedOperation.Make("GetStringValue is not supported for this type of a property", "Unsupported operation.");
		}

		/// <summary>
		/// Row of a table column
		/// </summary>
		[DataContract(Namespace = "http://www.selvano.com/ns/", Name = "Value")]
		public class RowValue
		{
			/// <summary>
			/// Type of the value
			/// </summary>
			[DataMember]
			public string Type { get { return Value == null ? null : Value.GetType().ToString(); } private set { } }
			/// <summary>
			/// Row Id of the value
			/// </summary>
			[DataMember]
			public long RowId { get; set; }

			/// <summary>
			/// Content of the row value
			/// </summary>
			[DataMember]
			public object Value { get; set; }
		}
	}

	/// <summary>
	/// Designates Array type
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryPropertyArray : QueryProperty
	{
		/// <summary>
		/// Value of the property
		/// </summary>
		[DataMember]
		public IEnumerable<object> Value;

		protected override string GetStringValue()
		{
			// Null Value yields an empty string, but a null item inside Value throws from
			// ToString.
			return string.Join(", ", (Value ?? Enumerable.Empty<object>()).Select(item => item.ToString()));
		}
	}

	/// <summary>
	/// Designates Properties collection property return type type
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryPropertyPropertiesCollection : QueryProperty
	{
		/// <summary>
		/// Each object has its properties. Each property has its presentation classes that designate how that property is presented in Objectel.
		/// Read-only properties have the following class.
		/// </summary>
		public const string CLASS_READONLY = "readonly";
		/// <summary>
		/// Properties that supports parameters.
		/// </summary>
		public const string CLASS_SUPPORTS_PARAMETERS = "supportsparameters";
		/// <summary>
		/// Property that is of custom type
		/// </summary>
		public const string CLASS_CUSTOM = "custom";

		/// <summary>
        /// Property collection 
        /// </summary>
		[DataMember]
		public IList<Property> Value = new List<Property>();

		/// <summary>
		/// Designates single property
		/// </summary>
		[DataContract(Namespace = "http://www.selvano.com/ns/")]
		public class Property
		{
			/// <summary>
			/// Type of the property (attribute or relation)
			/// </summary>
			public enum PropertyType
			{
				/// <summary>
				/// Unknown is the zero value, so a Property that never had Type set reads as
				/// Unknown.
				/// </summary>
				Unknown,
				/// <summary>
				/// Property is an attibute of an object
				/// </summary>
				Attribute,

				/// <summary>
				/// Property is a relation of an object
				/// </summary>
				Relation
			}

			/// <summary>
			/// Result type of a property
			/// </summary>
			/// <remarks>
			/// If the value of the ResultType is complex than there is no simple way to designate the type in an object.
			/// </remarks>

			public enum ResultType
			{
				/// <summary>
				/// Unknown is the zero value and is what Result holds when it is never set.
				/// </summary>
				Unknown,
				/// <summary>
				/// Value is a integer number
				/// </summary>
				Integer,

				/// <summary>
				/// Value is a floating number
				/// </summary>
				Float,

				/// <summary>
				/// Value is a string
				/// </summary>
				String,

				/// <summary>
				/// Value is a boolean value
				/// </summary>
				Boolean,

				/// <summary>
				/// Value is a datetime data type
				/// </summary>
				DateTime,

				/// <summary>
				/// Value is a date date type
				/// </summary>
				Date,

				/// <summary>
				/// Time is a time date type
				/// </summary>
				Time,

				/// <summary>
				/// One of a selection.
				/// </summary>
				Enumberable,

				/// <summary>
				/// Identifier of another object
				/// </summary>
				Identifier,

				/// <summary>
				/// List of identifiers
				/// </summary>
				IdentifierList,

				/// <summary>
				/// Url to an object
				/// </summary>
				Url,

				/// <summary>
				/// Identifier of another object through a designated relation
				/// </summary>
				Relation,

				/// <summary>
				/// Value of a property of a another object through a designated relation
				/// </summary>
				RelationAttribute,

				/// <summary>
				/// Value is a file value with a mime-typed content-type
				/// </summary>
				Binary,

				/// <summary>
				/// Value is a content in a JSON format
				/// </summary>
				Json,

				/// <summary>
				/// Value is a nested structure (object) with properties
				/// </summary>
				Complex,

				/// <summary>
				/// Value is a mixed list where every row (object)  can have separate properties
				/// </summary>
				Variant,

				/// <summary>
				/// Members are serialized by name, so renaming one breaks data already stored or
				/// sent.
				/// </summary>
				TableColumn,

				/// <summary>
				/// Value is an attribute worked out when it is asked for
				/// </summary>
				DynamicAttr,

				/// <summary>
				/// Value is written as query properties of its own (e.g. the columns of a table)
				/// </summary>
				WriteQueryProperty,
			}

			/// <summary>
			/// Type of the property
			/// </summary>
			[DataMember]
			public PropertyType Type;
			/// <summary>
			/// Name
			/// </summary>
			[DataMember]
			public string Name;
			/// <summary>
			/// Pretty name (visible name)
			/// </summary>
			private string prettyName;
			/// <summary>
			/// Pretty name (visible name)
			/// </summary>
			[DataMember]
			public string PrettyName
			{
				// Same fallback as QueryProperty.PrettyName: an unset pretty name reads back as
				// Name.
				get { return prettyName ?? Name; }
				set { prettyName = value; }
			}

			public override string ToString()
			{
				// A null Classes list prints as empty quotes instead of throwing.
				return string.Format("{0}: {1} PrettyName: {2} ResultType: {3} Classes: \"{4}\"", Type, Name, PrettyName, Result, string.Join(", ", Classes ?? Enumerable.Empty<string>()));
			}

			/// <summary>
			/// Classes associated with the property
			/// </summary>
			[DataMember]
			public IList<string> Classes = new List<string>();

			/// <summary>
			/// Result type of the property
			/// </summary>
			[DataMember]
			public ResultType Result;
		}
		/// <summary>
		/// A new collection with copies of the properties of the given one
		/// </summary>
		public static QueryPropertyPropertiesCollection CopyFrom(QueryPropertyPropertiesCollection other)
		{
			return new QueryPropertyPropertiesCollection
			{
				Name = other.Name, PrettyName = other.PrettyName,
				Value = other.Value.Select(item => new Property { Type = item.Type, Name = item.Name, PrettyName = item.PrettyName, Classes = item.Classes.ToList(), Result = item.Result }).ToList()
			};
		}

		/// <summary>
		/// Adds readonly attribute to the collection
		/// </summary>
		/// <param name="name">Property name</param>
		/// <param name="resultType">Property result type</param>
		/// <param name="extraClasses">extra property classes</param>
		/// <param name="prettyName">visible name of the property</param>
		public void AddReadOnlyAttribute(string name, Property.ResultType resultType = Property.ResultType.String, string[] extraClasses = null, string prettyName = null)
		{
			// Every property added this way starts with the readonly class, and extra classes are
			// appended after it.
			Property p = new Property() { Classes = new[] { CLASS_READONLY }, Name = name, Result = resultType, Type = Property.PropertyType.Attribute, PrettyName = prettyName};
			if (extraClasses != null)
			{
				// Concat keeps duplicates, so passing "readonly" again lists it twice.
				p.Classes = p.Classes.Concat(extraClasses).ToList();
			}
			Value.Add(p);
		}

		/// <summary>
		/// Adds readonly relation to the collection
		/// </summary>
		/// <param name="name">Property name</param>
		/// <param name="extraClasses">extra property classes</param>
		/// <param name="prettyName">visible name of the property</param>
		public void AddReadOnlyRelation(string name, string[] extraClasses = null, string prettyName = null)
		{
			// Relations added this way always get ResultType.Relation, whatever they point to.
			Property p = new Property() { Classes = new[] { CLASS_READONLY }, Name = name, Result = Property.ResultType.Relation, Type = Property.PropertyType.Relation, PrettyName = prettyName };
			if (extraClasses != null)
			{
				p.Classes = p.Classes.Concat(extraClasses).ToList();
			}
			Value.Add(p);
		}

		/// <summary>
		/// String representation of the value
		/// </summary>
		protected override string GetStringValue()
		{
			// A null Value yields an empty string; each entry is written using Property.ToString.
			return string.Join(", ", (Value ?? Enumerable.Empty<Property>()).Select(item => item.ToString()));
		}

		/// <summary>
		/// Sort values
		/// </summary>
		public void FinalizeValue()
		{
			// Sorting by the text of Type then Name puts Attribute before Relation before Unknown,
			// since enum names compare as strings; for example "Attribute_zeta" sorts ahead of
			// "Relation_alpha".
			Value = Value.OrderBy(item => item.Type + "_" + item.Name).ToList();
		}
	}

	/// <summary>
	/// Designates an Object Identifier Array property return type type
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryPropertyObjectIdentifierArray : QueryProperty
	{
		/// <summary>
		/// Value of the property
		/// </summary>
		[DataMember]
		public IEnumerable<string> Value;

		private IEnumerable<IQueryHandler> valueAsObjects;

		/// <summary>
		/// Value as QueryHandler objects
		/// </summary>
		public IEnumerable<IQueryHandler> ValueAsObjects
		{
			get { return valueAsObjects; }
			set
			{
				// Both fields are set together so Value always holds the UniqueId of each object
				// in ValueAsObjects; the Select is lazy, so ids are read each time Value is
				// enumerated, not when this setter runs.
				Value = value == null ? null : value.Select(item => item.UniqueId);
				valueAsObjects = value;
			}
		}

		/// <summary>
		/// Number of identifiers
		/// </summary>
		public int IdentifierCount
		{
			get
			{
				if (Value == null) return 0;
				// Count() enumerates Value, and when it came from ValueAsObjects this re-runs the
				// UniqueId projection on every call.
				return Value.Count();
			}
		}

		/// <summary>
		/// Identifiers are joined as they are, with no quoting, so an id that contains ", " cannot
		/// be split back apart.
		/// </summary>
		protected override string GetStringValue()
		{
			return string.Join(", ", Value ?? Enumerable.Empty<string>());
		}
	}

	/// <summary>
	/// QueryObject designates one single object in query
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryObject
	{
		///<summary>
		/// Identifier of the objects
		///</summary>
		[DataMember]
		public string Id;
		/// <summary>
		/// Properties of the object
		/// </summary>
		[DataMember]
		public IList<QueryProperty> Properties = new List<QueryProperty>();
	}

	/// <summary>
	/// QueryResult designates the result of a query
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class QueryResult
	{
		/// <summary>
		/// List of returned objects
		/// </summary>
		[DataMember]
		public IList<QueryObject> Objects;
	}

	/// <summary>
	/// The properties every queried table-like object has: its type name, unique id and id.
	/// </summary>
	public static class TableColumn
	{
		public const string TypeName = "typename";
		public const string UniqueId = "uniqueid";
		public const string Id = "id";

		public static QueryPropertyPropertiesCollection TableColumnPropertiesCollection
		{
			get
			{
				var result = new QueryPropertyPropertiesCollection { Name = "properties" };
				result.AddReadOnlyAttribute(TypeName);
				result.AddReadOnlyAttribute(UniqueId);
				result.AddReadOnlyAttribute(Id, QueryPropertyPropertiesCollection.Property.ResultType.Integer);
				return result;
			}
		}
	}
}
