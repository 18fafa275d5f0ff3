/*
 * Base for core objects: holds Id, an optional model id and a lazily created list of extra
 * attribute values, and lets derived readers pick those values out of SQL rows by column name.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	[DataContract(Namespace = "http://www.vendor.example/ns/")]
	public class BaseObject
	{
		[DataContract(Namespace = "http://www.vendor.example/ns/")]
		public class ExtraAttribute
		{
			[DataMember]
			public long AttributeTypeId { get; private set; }
			
			[DataMember]
			public object Value { get; private set; }

			public ExtraAttribute(long attributeTypeId, object value)
			{
				AttributeTypeId = attributeTypeId;
				Value = value;
			}
		}

		[DataMember]
		public long Id { get; set; }

		[DataMember]
		public long? ModelId { get; set; }

		[DataMember]
		public List<ExtraAttribute> ExtraAttributes { get; set; }

		protected BaseObject(long? modelId, long id)
		{
			ModelId = modelId;
			Id = id;
		}

		/// <summary>
		/// Reads the current column when it is an extra attribute value (CA_VALUE_id or EA_VALUE_id);
		/// false for any other column, which is left unread.
		/// </summary>
		protected bool ReadExtraAttribute(SqlDataStackReader reader)
		{
			var fieldName = reader.GetName();
			long attributeTypeId;
			// Both prefixes are nine characters, so one substring offset gives the type id for
			// either: "EA_VALUE_17" yields 17. A column with a prefix but no numeric tail returns
			// false without being read.
			if (!(fieldName.StartsWith("CA_VALUE_", StringComparison.Ordinal) || fieldName.StartsWith("EA_VALUE_", StringComparison.Ordinal)) ||
				!long.TryParse(fieldName.Substring("CA_VALUE_".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out attributeTypeId)) return false;
			// Values are appended in column order; the list stays null until the first one.
			if (ExtraAttributes == null) ExtraAttributes = new List<ExtraAttribute>();
			ExtraAttributes.Add(new ExtraAttribute(attributeTypeId, reader.GetValue()));
			return true;
		}
	}
}
