namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    /// <summary>
    /// Every model object is identified by a full dotted ObjectId; Id holds only the segment after
    /// the last dot.
    /// </summary>
    public abstract class BaseObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseObject" /> class.
        /// </summary>
        /// <param name="newObjectId">The object id.</param>
        protected BaseObject(string newObjectId) {
            this.ObjectId = newObjectId;
            if(!string.IsNullOrEmpty(newObjectId))
            {
                // For "a.b.c" Id is "c"; an id with no dot is kept whole, since LastIndexOf
                // returns -1 and the substring starts at 0.
                this.Id = newObjectId.Substring(newObjectId.LastIndexOf(".")+1);
            }
        }

        /// <summary>
        /// Gets the id for the object. This has to be the full global Id, i.e. a global unique id registered in
        /// the repository.
        /// </summary>
        /// <value>The id.</value>
        public string ObjectId { get; private set; }

        /// <summary>
        /// Stays null when the constructor gets a null or empty id.
        /// </summary>
        public string Id { get; private set; }

        public virtual string Name { get; set; }

        public string Description { get; internal set; }

        public string TypeName { get; set; }

        public string TypeGroupName{ get; internal set; }
    }
}
