/*
 * Describes a user account with contact details, messages, flags, join tokens, project roles and
 * group membership lists.
 */
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceUser
    {
        public string Description;

        public string EMail;

        public string FullName;

        public ServiceGroupUserCollection GroupMembers;

        public long Id;

        public ServiceGroupUserCollection InUserGroups;

        public string InactiveAccountMessage;

        public int IntFlags;

        public string[] JoinToGroupTokens;

        /// <summary>
        /// Keyed by int; a Dictionary rejects a duplicate key on Add, while the indexer overwrites
        /// the existing value.
        /// </summary>
        public Dictionary<int, string> JoinTokens;

        public string LogOnMessage;

        public string Name;

        public ServiceProjectRole[] Roles;

        /// <summary>
        /// Derives from List, so GroupMembers and InUserGroups get every list operation over role
        /// and user id pairs.
        /// </summary>
        public class ServiceGroupUserCollection : List<ServiceGroupUser>
        {
        }

        public class ServiceGroupUser
        {
            public int RoleId;

            public int UserId;
        }

        public class ServiceProjectRole
        {
            public int Id;

            public long ProjectId;

            public int RoleId;
        }
    }
}
