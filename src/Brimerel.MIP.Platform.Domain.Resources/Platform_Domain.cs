namespace Brimerel.MIP.Platform.Domain.Resources
{
    /// <summary>
    /// The domain's texts.
    /// </summary>
    public static class Platform_Domain
    {
        public const string RunLogConnectionLost = "The connection to the instrument was lost.";

        /// <summary>
        /// {0} is the plate's name, {1} its number counted from 1 and {2} the number of plates.
        /// </summary>
        public const string ChangePlateMessage = "Insert {0}, plate {1} of {2}.";
    }
}
