/*
 * Describes a user role with its global and model-scope flag bits, optional limits on model counts
 * and sizes, and a set of permission numbers. Roles come from REST JSON, service objects or
 * database rows. Permissions start empty and are added one at a time through AddPermission.
 */
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class Role
    {
        [DataMember()]
        public long Id { get; private set; }
        [DataMember()]
        public string Name { get; private set; }
        [DataMember()]
        public int IntFlags { get; set; }

        [Flags()]
        public enum FlagsType
        {
            /// <summary>
            /// Default sets both bits, 0x01 | 0x02 = 0x03, so a role built without flags is both a
            /// global and a model role.
            /// </summary>
            Default = 0x03,
            GlobalRole = 0x01,
            ModelRole = 0x02,
        }
        public FlagsType Flags { get => (FlagsType)IntFlags; private set => IntFlags = (int)value; }
        public bool IsGlobalRole => (Flags & FlagsType.GlobalRole) == FlagsType.GlobalRole;
        /// <summary>
        /// Tests the ModelRole bit.
        /// </summary>
        public bool IsProjectRole => (Flags & FlagsType.ModelRole) == FlagsType.ModelRole;

        [DataMember()]
        public long? MaxNModels { get; private set; }
        [DataMember()]
        public long? MaxNModelEvents { get; private set; }
        [DataMember()]
        public long? MaxNModelEventAttributes { get; private set; }
        [DataMember()]
        public long? MaxNModelCaseAttributes { get; private set; }
        /// <summary>
        /// The constructor creates this set empty; CreateFromServiceObject replaces it with a copy
        /// of the service's list.
        /// </summary>
        [DataMember()]
        public HashSet<int> Permissions { get; private set; }

        /// <summary>
        /// From a role of the REST service (api/users/roles): id, name, isGlobal, isProject.
        /// </summary>
        public static Role CreateFromJson(JToken json)
            => new Role((long)(json["id"] ?? json["Id"]), (string)(json["name"] ?? json["Name"]),
                (((bool?)(json["isGlobal"] ?? json["IsGlobal"]) ?? false) ? (int)FlagsType.GlobalRole : 0)
                | (((bool?)(json["isProject"] ?? json["IsProject"]) ?? false) ? (int)FlagsType.ModelRole : 0));

        /// <summary>
        /// Limits stay null when not given, and the flags default to both bits.
        /// </summary>
        public Role(long id, string name, int flags = (int)Role.FlagsType.Default, long? maxNModels = null, long? maxNModelEvents = null, long? maxNModelEventAttributes = null, long? maxNModelCaseAttributes = null)
        {
            Id = id;
            Name = name;
            IntFlags = flags;
            MaxNModels = maxNModels;
            MaxNModelEvents = maxNModelEvents;
            MaxNModelEventAttributes = maxNModelEventAttributes;
            MaxNModelCaseAttributes = maxNModelCaseAttributes;

            Permissions = new HashSet<int>();
        }

        public static Role CreateFromServiceObject(Service.Client.ServiceReference.Role role)
        {
            return new Role(role.Id, role.Name, role.IntFlags, role.MaxNModels, role.MaxNModelEvents, role.MaxNModelEventAttributes, role.MaxNModelCaseAttributes)
            {
                Permissions = new HashSet<int>(role.Permissions)
            };
        }

        /// <summary>
        /// With coreOnly it reads only id, name and flags, in that order; otherwise four limit
        /// columns follow, each becoming null when its cell is a database null. A missing id gives
        /// 0, a missing name an empty text and missing flags the Default of both bits. The id is
        /// read as a 32-bit integer and widened to long.
        /// </summary>
        public static Role CreateFromDatabase(SqlDataStackReader reader, bool coreOnly)
        {
            return coreOnly ?
                new Role(
                    reader.GetInt32Def(0),
                    reader.GetStringDef(""),
                    reader.GetInt32Def((int)FlagsType.Default)
                ) : new Role(
                    reader.GetInt32Def(0),
                    reader.GetStringDef(""),
                    reader.GetInt32Def((int)FlagsType.Default),
                    reader.IsDbNull() == false ? reader.GetInt64() : new long?(),
                    reader.IsDbNull() == false ? reader.GetInt64() : new long?(),
                    reader.IsDbNull() == false ? reader.GetInt64() : new long?(),
                    reader.IsDbNull() == false ? reader.GetInt64() : new long?());

        }

        /// <summary>
        /// Adding a number that is already present leaves the set unchanged.
        /// </summary>
        public void AddPermission(int permission)
        {
            Permissions.Add(permission);
        }

    }
}
