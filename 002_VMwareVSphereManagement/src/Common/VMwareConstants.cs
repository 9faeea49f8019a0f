namespace VMware.VSphere.Management.Common
{
    /// <summary>
    /// Class containing all the different VMware constants.
    /// </summary>
    internal class VMwareConstants
    {
        /// <summary>
        /// Key use to retrieve TaskDescription
        /// </summary>
        public const string TaskDescriptionKey = "TaskDescription";

        #region Snapshot Specific Constants

        /// <summary>
        /// Configuration key for managing maximum number of snapshots were VM can have
        /// </summary>
        public const string VmMaxSnaphotsConfigName = "snapshot.maxSnapshots";

        /// <summary>
        /// Message returned from server when snapshot count exceeds the limit.
        /// </summary>
        public const string VmSnapshotCountExceededErrorMessage = "An error occurred while taking a snapshot: Exceeded the maximum number of permitted snapshots.";

        /// <summary>
        /// Number of retries made by the vSphere management client.
        /// </summary>
        public const int VsphereManagementClientRetryCount = 3;

        /// <summary>
        /// Wait between those retries, in seconds.
        /// </summary>
        public const int DefaultRetryIntervalInSeconds = 30;

        #endregion Snapshot Specific Constants
    }
}
