/*
 * Holds one reply or event with every field publicly settable, so it can be filled as it is read
 * and then passed around as IResponse.
 */
using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A reply or an event of the instrument, as read from the connection.
    /// </summary>
    public class BaseResponse : IResponse
    {
        public int RequestId { get; set; }

        public string CommandString { get; set; }

        public CommandType CommandType { get; set; }

        public string ResponseString { get; set; }

        public bool IsExecuting { get; set; }

        /// <summary>
        /// A completed reply retires its matching sent command in the base engine and may release a
        /// blocking one.
        /// </summary>
        public bool IsCompleted { get; set; }

        public bool IsError { get; set; }

        public bool IsWarning { get; set; }

        public bool IsOnlyInfo { get; set; }

        /// <summary>
        /// Replies with HasData go to the result processor after they are handled.
        /// </summary>
        public bool HasData { get; set; }

        public int CompletionStatusCode { get; set; }

        public DateTime TimeStamp { get; set; }

        public IRunLogData RunLogData { get; set; }

        public MeasurementData MeasurementData { get; set; }

        public StepEvent StepEv { get; set; }

        public bool IsUserActionEvent { get; set; }

        public bool IsPlateChangeEvent { get; set; }

        public Guid PauseStepId { get; set; }

        public Guid PlateId { get; set; }
    }
}
