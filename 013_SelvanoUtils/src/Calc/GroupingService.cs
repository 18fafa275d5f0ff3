/*
 * Holds the shapes used when grouping objects by dimensions: a dimension value with an optional
 * sort key, a bucket of objects tagged with its dimension values, and a tree of levels keyed by
 * dimension value whose leaves carry GroupedObjects. ConvertToHierarchicalObject turns that tree
 * into nested arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Selvano.Utils.Calc
{
	internal class DimensionValue
	{
		public Dimension DimensionConfiguration;
		public object Value;
		public object OrderingValue;
		public DimensionValue(Dimension dim, object value, object orderingValue)
		{
			DimensionConfiguration = dim;
			Value = value;
			// Only IComparable values are kept as sort keys; anything else becomes null.
			OrderingValue = orderingValue is IComparable ? orderingValue : null;
		}
	}

	internal class ObjectsInDimensions: Tuple<List<DimensionValue>, ICollection<object>>
	{
		public List<DimensionValue> Dimensions => base.Item1;
		public ICollection<object> Value => base.Item2;
		public ObjectsInDimensions(List<DimensionValue> dim, ICollection<object> value) : base(dim, value) { }
		/// <summary>
		/// Requires Item2 to be a List&lt;object&gt;, because the cast throws for any other
		/// collection type.
		/// </summary>
		public void MergeFrom(ObjectsInDimensions other)
		{
			((List<object>)Item2).AddRange(other.Value);
		}
	}
	internal class GroupedObjectHierarchyLevel
	{
		public System.Collections.Generic.Dictionary<object, GroupedObjectHierarchyLevel> Children { get; } = new System.Collections.Generic.Dictionary<object, GroupedObjectHierarchyLevel>();
		public GroupedObjects Objects { get; set; }
		public object ConvertToHierarchicalObject(object context = null)
		{
			// A level with Objects returns its leaf values; otherwise each child is converted with
			// its key as context, but the NullValue sentinel key passes null, so that child comes
			// back as a plain array rather than a HierarchicalArray.
			var valsArray = Objects?.Values?.ToArray() ?? Children.Select(item => item.Value.ConvertToHierarchicalObject(item.Key == Calc.Context.BaseContext.NullValue ? null : item.Key)).ToArray();
			object resultVal = valsArray;
			if (context != null)
				resultVal = new HierarchicalArray(context, valsArray);
			return resultVal;
		}
	}

	internal class GroupedObjects: Tuple<ICollection<object>, ICollection<object>>
	{
		public ICollection<object> DimensionValues => base.Item1;
		public ICollection<object> Values => base.Item2;
		public GroupedObjects(ICollection<object> dimValues) : base(dimValues, new List<object>()) { }
	}
}
