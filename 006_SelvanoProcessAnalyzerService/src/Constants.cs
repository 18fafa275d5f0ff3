using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service
{
    /// <summary>
    /// Names the service's pieces share: the claims its authentication handlers add, the request environment keys.
    /// </summary>
    public static class Constants
    {
        public const string RequestClaimNameSessionId = "SessionId";
        public const string RequestClaimNameUserId = "UserId";

        public static bool RunningInSnowparkContainer => Selvano.Utils.Constants.RunningInSnowparkContainer;

        /// <summary>
        /// A UI element (dashboard, tile...) may be created, changed or deleted by a user who can modify its project.
        /// </summary>
        public static readonly PermissionType[] PermissionsRequiredForUiElementModification = { PermissionType.Modify };
    }
}
