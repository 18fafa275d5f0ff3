/*
 * Generic object with a selection flag and custom properties by name. CustomProperties stays null
 * until a caller assigns it.
 */
using System.Collections.Generic;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class GenericObject : BaseObject
    {
        public GenericObject(string newObjectId) : base(newObjectId) {
        }

        public IDictionary<string, Property> CustomProperties { get; set; }

        public bool IsSelected { get; set; }

    }
}
