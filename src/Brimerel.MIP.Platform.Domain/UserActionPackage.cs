using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// What the host shows the user at a pause or a plate change, and hands back as the answer.
    /// </summary>
    public interface IUserActionPackage
    {
        string Message { get; }

        TimeSpan PauseTime { get; }

        bool TimeExpired { get; }

        /// <summary>
        /// Set when the run waits for the user; handing the package back then goes on.
        /// </summary>
        bool UserAction { get; }
    }

    public class UserActionPackageBase : IUserActionPackage
    {
        public Guid Id { get; set; }

        public string Message { get; set; }

        public TimeSpan PauseTime { get; set; }

        public bool TimeExpired { get; set; }

        public bool TimeExpiredOrUserAction { get; set; }

        public bool UserAction { get; set; }

        public bool AddEntryToRunLog { get; set; }
    }
}
