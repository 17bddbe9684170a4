namespace BrineNo.Models.Login
{
    /// <summary>
    /// Enumeration of the available mobile device types.
    /// </summary>
    public enum MobileDeviceType
    {
        /// <summary>
        /// Values start at 1, so the default value 0 is not a valid device type.
        /// </summary>
        Android = 1,
        IOS = 2
    }
}
