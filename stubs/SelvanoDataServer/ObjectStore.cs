// Stand-in data server: the in-memory object store it answers from (objects with text and binary attributes, users).
using System;
using System.Collections.Generic;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.DataServer
{
    /// <summary>
    /// One object: its id, text attributes and binary attributes. An attribute that lists ids
    /// (comma separated) is a reference a query can follow, as in "[UM].Users".
    /// </summary>
    public class StoredObject
    {
        public StoredObject(string id)
        {
            Id = id;
            Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            BinaryAttributes = new Dictionary<string, BinaryData>(StringComparer.OrdinalIgnoreCase);
        }

        public string Id { get; private set; }

        public IDictionary<string, string> Attributes { get; private set; }

        public IDictionary<string, BinaryData> BinaryAttributes { get; private set; }

        public StoredObject Set(string attribute, string value)
        {
            Attributes[attribute] = value;
            return this;
        }
    }

    /// <summary>
    /// The objects and the users (log-on name and password) a <see cref="DataServer"/> serves.
    /// </summary>
    public class ObjectStore
    {
        public ObjectStore()
        {
            Objects = new Dictionary<string, StoredObject>(StringComparer.OrdinalIgnoreCase);
            Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public IDictionary<string, StoredObject> Objects { get; private set; }

        public IDictionary<string, string> Users { get; private set; }

        public StoredObject Add(string id)
        {
            var stored = new StoredObject(id);
            Objects[id] = stored;
            return stored;
        }
    }
}
