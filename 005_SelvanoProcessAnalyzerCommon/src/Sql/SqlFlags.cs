using System;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    /// <summary>
    /// Bits of PRO_FLAGS (CoreObject.Project.FLAG_DELETED): a deleted project is archived and
    /// disabled.
    /// </summary>
    [Flags]
    public enum ProjectFlags
    {
        None = 0,
        Archived = 0x01,
        IS_DISABLED = Archived
    }

    /// <summary>
    /// Bits of MOD_FLAGS (CoreObject.Model.FLAG_DELETED): a deleted model is archived in the recycle
    /// bin. A private model is seen only by its owner.
    /// </summary>
    [Flags]
    public enum ModelFlags
    {
        None = 0,
        Archived = 0x01,
        PrivateModel = 0x02
    }

    /// <summary>
    /// Bits of USR_FLAGS (CoreObject.User.Type.Group and User.FLAG_INACTIVE).
    /// </summary>
    [Flags]
    public enum UserFlags
    {
        None = 0,
        /// <summary>
        /// The account is a group that administers its members (User.Type.Group).
        /// </summary>
        AdminUser = 0x01,
        IS_INACTIVE = 0x02
    }

    /// <summary>
    /// Bits of SES_FLAGS.
    /// </summary>
    [Flags]
    public enum SessionFlags
    {
        None = 0,
        ClientSideImportAllowed = SqlUtils.SESSION_TABLE_CLIENTSIDE_IMPORT_ALLOWED_FLAG
    }

    /// <summary>
    /// MOQ_TYPE of the model work queue: what is left to do for a model after an import.
    /// </summary>
    public enum WorkItemType
    {
        ModifiedCaseVariations = 1,
        EventImportFinished = 2,
        CaseImportFinished = 3
    }
}
