/*
 * Describes one property a search result type can show: the text shown in lists, the property to
 * read, and whether it is a plain property, a value, a graph or a table tag. The two-string
 * constructor is the only one that gives different display and property names; every other uses
 * one name for both. The graph and table constructors set the tag type themselves, and GraphType
 * and TableType keep their default values unless those constructors are used.
 */
using Selvano.Reporting.Word.BusinessLogic.Tag;

namespace Selvano.Reporting.Word.BusinessLogic.Search

{
    /// <summary>
    /// Model searchable property descriptor. 
    /// E.g. is used to display the different properties for each searchable object type.
    /// </summary>
    public class TypePropertyDescriptor
    {
        public TypePropertyDescriptor(string name)
        {
            DisplayName = name;
            PropertyName = name;
            PropertyTagType = TagType.Property;
        }

        /// <summary>
        /// Example: ("Creator.FullName", "Created By") reads a nested property but shows a readable
        /// label.
        /// </summary>
        public TypePropertyDescriptor(string typePropertyName, string typeDisplayName)
        {
            PropertyName = typePropertyName;
            DisplayName = typeDisplayName;
            PropertyTagType = TagType.Property;
        }

        public TypePropertyDescriptor(string name, TagType type)
        {
            DisplayName = name;
            PropertyName = name;
            PropertyTagType = type;
        }

        /// <summary>
        /// Example: ("Flowchart", GraphTagType.Flowchart) gives PropertyName "Flowchart" with a
        /// graph tag type.
        /// </summary>
        public TypePropertyDescriptor(string typeDisplayName, GraphTagType graphType)
        {
            DisplayName = typeDisplayName;
            PropertyName = typeDisplayName;
            PropertyTagType = TagType.Graph;
            GraphType = graphType;
        }

        public TypePropertyDescriptor(string typeDisplayName, TableType tableType)
        {
            DisplayName = typeDisplayName;
            PropertyName = typeDisplayName;
            PropertyTagType = TagType.Table;
            TableType = tableType;
        }

        public string DisplayName { get; private set; }
        public string PropertyName { get; private set; }
        public TagType PropertyTagType { get; private set; }
        public GraphTagType GraphType { get; private set;}
        public TableType TableType { get; private set;}
    }
}
