namespace AccessTrackControlManager.VisitorsManager
{
    /// <summary>
    /// Values used when users are written on the fingerprint devices.
    /// </summary>
    public class VisitorsControl
    {
        /// <summary>Size of the fingerprint data of one user on the devices.</summary>
        public enum DevicesFingerprintsIDs
        {
            kFingerprintIDAllFingersInOne = 768
        }

        /// <summary>User groups (timezones) of the devices.</summary>
        public enum UserGroup
        {
            None = 0,
            AllUserGroups = 255
        }
    }
}
