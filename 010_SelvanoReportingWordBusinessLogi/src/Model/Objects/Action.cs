/*
 * Action object carrying creation and modification stamps, a publish type and custom properties.
 * The stamps are set only within this assembly, and property keys ignore case, so "Url" and "URL"
 * find the same entry.
 */
using System;
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class Action : BaseObject
    {
        public Action(string objectId) : base(objectId) {
            CustomProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public DateTime Created { get; internal set; }

        public string Creator { get; internal set; }

        public DateTime Modified { get; internal set; }

        public string Modifier { get; internal set; }

        public string PublishType { get; internal set; }

        public IDictionary<string, string> CustomProperties { get; private set; }
    }
}
