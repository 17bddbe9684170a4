using System;

namespace BrineNo.Models.Login
{
    /// <summary>
    /// A login's lock state after failed sign-in attempts.
    /// </summary>
    public class UserLockInfo
    {
        public bool Locked { get; set; }

        /// <summary>
        /// When the lock ends; null when the login is not locked.
        /// </summary>
        public DateTime? LoginLockEnd { get; set; }

        public int FailedLoginAttempts { get; set; }
    }
}
