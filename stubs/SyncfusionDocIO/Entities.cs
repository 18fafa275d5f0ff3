// Replacement for DocIO's entity tree (entities, owners, siblings, text bodies and their collections), kept in memory and read from/written to .docx by DocxPackage.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Syncfusion.DocIO.DLS
{
    public enum EntityType
    {
        Section,
        TextBody,
        Paragraph,
        Table,
        TableRow,
        TableCell,
        TextRange,
        Picture,
        Comment,
        CommentMark,
        BookmarkStart,
        Undefined
    }

    public interface IEntity
    {
        Entity Owner { get; }
        IEntity NextSibling { get; }
        EntityType EntityType { get; }
        IEntity Clone();
    }

    /// <summary>
    /// A node of the document: its owner, its place in the owner's collection and the document it was read from.
    /// </summary>
    public abstract class Entity : IEntity
    {
        internal EntityCollection Collection;

        /// <summary>Document whose package holds the parts this entity's XML refers to (images, headers, links).</summary>
        internal WordDocument Origin;

        public Entity Owner => Collection?.Owner;

        public IEntity NextSibling => Collection?.After(this);

        public abstract EntityType EntityType { get; }

        public IEntity Clone()
        {
            Entity copy = CloneEntity();
            copy.Origin = Origin;
            return copy;
        }

        protected abstract Entity CloneEntity();
    }

    public interface IEntityCollectionBase : IEnumerable
    {
        int Count { get; }
        IEntity this[int index] { get; }
    }

    public class EntityCollection : IEntityCollectionBase
    {
        internal readonly List<Entity> Items = new List<Entity>();

        internal EntityCollection(Entity owner)
        {
            Owner = owner;
        }

        internal Entity Owner { get; }

        public int Count => Items.Count;

        public IEntity this[int index] => Items[index];

        public IEntity FirstItem => Items.FirstOrDefault();

        public IEntity LastItem => Items.LastOrDefault();

        public int Add(IEntity entity)
        {
            Insert(Items.Count, entity);
            return Items.Count - 1;
        }

        public int IndexOf(IEntity entity) => Items.IndexOf(entity as Entity);

        /// <summary>
        /// Remove is internal in this stub, and so is Insert. DocIO's EntityCollection offers
        /// Remove, Insert and RemoveAt publicly, but here outside code can only call Add and Clear.
        /// </summary>
        internal void Remove(IEntity entity)
        {
            var item = (Entity)entity;
            if (Items.Remove(item))
            {
                item.Collection = null;
            }
        }

        public void Clear()
        {
            Items.ForEach(item => item.Collection = null);
            Items.Clear();
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        internal void Insert(int index, IEntity entity)
        {
            var item = (Entity)entity;
            item.Collection?.Remove(item);
            item.Collection = this;
            Items.Insert(index, item);
        }

        internal IEntity After(Entity entity)
        {
            int index = Items.IndexOf(entity);
            return index >= 0 && index + 1 < Items.Count ? Items[index + 1] : null;
        }

        internal void CopyTo(EntityCollection target)
        {
            foreach (Entity item in Items)
            {
                target.Add(item.Clone());
            }
        }
    }

    /// <summary>
    /// Paragraphs, tables and other blocks of a section body, a table cell or a comment.
    /// </summary>
    public class WTextBody : Entity
    {
        internal WTextBody()
        {
            ChildEntities = new EntityCollection(this);
        }

        public EntityCollection ChildEntities { get; }

        public IWParagraphCollection Paragraphs => new WParagraphCollection(this);

        public IWTableCollection Tables => new WTableCollection(this);

        public IWParagraph LastParagraph => ChildEntities.Items.OfType<WParagraph>().LastOrDefault();

        public override EntityType EntityType => EntityType.TextBody;

        public IWParagraph AddParagraph()
        {
            var paragraph = new WParagraph();
            ChildEntities.Add(paragraph);
            return paragraph;
        }

        public IWTable AddTable()
        {
            var table = new WTable();
            ChildEntities.Add(table);
            return table;
        }

        protected override Entity CloneEntity()
        {
            var copy = new WTextBody();
            ChildEntities.CopyTo(copy.ChildEntities);
            return copy;
        }
    }

    public interface IWParagraphCollection : IEnumerable
    {
        int Count { get; }
        int Add(IWParagraph paragraph);
        int IndexOf(IWParagraph paragraph);
        void RemoveAt(int index);
    }

    public interface IWTableCollection : IEnumerable
    {
        int Count { get; }
        int Add(IWTable table);
        int IndexOf(IWTable table);
    }

    /// <summary>
    /// The entities of one kind in a text body, in document order; adding appends to the body.
    /// </summary>
    public abstract class BodyItemCollection<T> : IEnumerable where T : Entity
    {
        protected readonly WTextBody Body;

        protected BodyItemCollection(WTextBody body)
        {
            Body = body;
        }

        private List<T> List => Body.ChildEntities.Items.OfType<T>().ToList();

        public int Count => List.Count;

        public void RemoveAt(int index) => Body.ChildEntities.Remove(List[index]);

        public IEnumerator GetEnumerator() => List.GetEnumerator();

        protected int AddItem(IEntity item)
        {
            Body.ChildEntities.Add(item);
            return Count - 1;
        }

        protected int IndexOfItem(IEntity item) => List.IndexOf(item as T);
    }

    public class WParagraphCollection : BodyItemCollection<WParagraph>, IWParagraphCollection
    {
        public WParagraphCollection(WTextBody body) : base(body)
        {
        }

        public int Add(IWParagraph paragraph) => AddItem(paragraph);

        public int IndexOf(IWParagraph paragraph) => IndexOfItem(paragraph);
    }

    public class WTableCollection : BodyItemCollection<WTable>, IWTableCollection
    {
        public WTableCollection(WTextBody body) : base(body)
        {
        }

        public int Add(IWTable table) => AddItem(table);

        public int IndexOf(IWTable table) => IndexOfItem(table);
    }
}
