/*
 * Describes one run log entry: consumers see it read-only through IRunLogData, while RunLogData
 * lets code set each field.
 */
using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// An entry of the session's run log.
    /// </summary>
    public interface IRunLogData
    {
        Severity Severity { get; }

        DateTime Time { get; }

        Guid StepId { get; }

        string Message { get; }

        MessageType Type { get; }
    }

    public class RunLogData : IRunLogData
    {
        public Severity Severity { get; set; }

        public DateTime Time { get; set; }

        public Guid StepId { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The example prints this Type for an aborted session's reply.
        /// </summary>
        public MessageType Type { get; set; }
    }
}
