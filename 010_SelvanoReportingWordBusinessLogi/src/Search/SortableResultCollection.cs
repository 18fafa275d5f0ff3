/*
 * A binding list of search results that bound controls can sort by any string property, ignoring
 * case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    public class SortableResultCollection : BindingList<SearchResultObject>
    {
        /// <summary>
        /// A non-null value marks the list as sorted for the binding infrastructure.
        /// </summary>
        private PropertyDescriptor sortingProperty;
        private ListSortDirection sortDirection;

        /// <summary>
        /// The base constructor wraps the given list, so sorting reorders the caller's list in
        /// place.
        /// </summary>
        public SortableResultCollection(IList<SearchResultObject> resultObjects) : base(resultObjects)
        {
        }

        protected override bool SupportsSortingCore
        {
            get { return true; }
        }

        protected override bool IsSortedCore
        {
            get { return sortingProperty != null; }
        }

        protected override PropertyDescriptor SortPropertyCore
        {
            get { return sortingProperty; }
        }

        protected override ListSortDirection SortDirectionCore
        {
            get { return sortDirection; }
        }

        protected override void RemoveSortCore()
        {
            // Only the sort marker is cleared; items keep their sorted order.
            sortingProperty = null;
        }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            sortingProperty = prop;
            sortDirection = direction;
            // The copy is needed because the ordered sequence is lazy and is enumerated only after
            // Items is cleared; sorting Items directly would yield nothing.
            var copyItems = new List<SearchResultObject>(Items);
            // Values that are not strings become null keys, which the comparer places first in
            // ascending order. OrderBy is stable, so equal keys keep their earlier order.
            Func<SearchResultObject, string> keySelector = resultObject => prop.GetValue(resultObject) as string;
            var sortedCollection = direction == ListSortDirection.Ascending ? 
                copyItems.OrderBy(keySelector, StringComparer.OrdinalIgnoreCase) : 
                copyItems.OrderByDescending(keySelector, StringComparer.OrdinalIgnoreCase);
            
            Items.Clear();
            foreach (var item in sortedCollection)
            {
                Items.Add(item);
            }

            // A Reset event makes bound controls reload the whole list.
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }
    }
}
