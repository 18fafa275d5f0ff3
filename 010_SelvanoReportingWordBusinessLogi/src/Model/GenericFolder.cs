using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    /// <summary>
    /// Folder tree node holding items of type T and subfolders. New folders start as model folders.
    /// </summary>
    public class GenericFolder<T> : BaseObject
    {
        public GenericFolder(string objectId) : base(objectId)
        {
            Items = new List<T>();
            Folders = new List<GenericFolder<T>>();
            FolderType = Model.FolderType.ModelFolder;
        }

        /// <summary>
        /// Gets a list of sub folders.
        /// </summary>
        /// <value>The folders.</value>
        public IList<GenericFolder<T>> Folders { get; private set; }

        /// <summary>
        /// Gets a list of models in the folder.
        /// </summary>
        /// <value>The models.</value>
        public IList<T> Items { get; private set; }

        /// <summary>
        /// Gets the parent folder id.
        /// </summary>
        /// <value>The parent folder id.</value>
        public string ParentFolderId { get; internal set; }

        /// <summary>
        /// Gets the type of the folder.
        /// </summary>
        /// <value>The type of the folder.</value>
        public FolderType FolderType { get; internal set; }

        /// <summary>
        /// Removes empty Folders(sub folders which are not containing items or sub folders).
        /// </summary>
        public void RemoveEmptyFolders()
        {
            // The index advances only when nothing is removed, because RemoveAt moves the next
            // folder into slot i.
            int i = 0;
            while (i < Folders.Count)
            {
                GenericFolder<T> childFolder = Folders[i];
                // Children are pruned first, so a folder whose subfolders were all empty becomes
                // empty itself and is removed in the same pass. Example: A contains only B, and B
                // is empty, so B is removed and then A is removed.
                if (childFolder.Folders.Count > 0)
                {
                    childFolder.RemoveEmptyFolders();
                }
                if (childFolder.Folders.Count == 0 && childFolder.Items.Count == 0)
                {
                    Folders.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }
    }
}
