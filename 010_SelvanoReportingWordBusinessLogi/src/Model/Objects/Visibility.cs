/*
 * Describes who may see a report: a visibility type plus user and group lists. The constructor
 * sets Unknown explicitly, because Creator is the enum's zero value, and creates empty lists.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class Visibility
    {
        public Visibility() {
            this.Type = VisibilityType.Unknown;
            this.Users = new List<User>();
            Groups = new List<Group>();
        }

        public VisibilityType Type { get; set; }

        public List<User> Users { get; set; }
        
        public List<Group> Groups { get; set; }

    }
}
