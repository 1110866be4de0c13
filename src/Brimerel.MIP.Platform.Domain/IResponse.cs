using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A reply of the instrument to a command, or an event it sends of its own.
    /// </summary>
    public interface IResponse
    {
        /// <summary>
        /// The request id of the command answered; -1 marks unsolicited events.
        /// </summary>
        int RequestId { get; }

        string CommandString { get; }

        CommandType CommandType { get; }

        string ResponseString { get; }

        bool IsExecuting { get; set; }

        bool IsCompleted { get; set; }

        bool IsError { get; }

        bool IsWarning { get; }

        bool IsOnlyInfo { get; set; }

        bool HasData { get; set; }

        int CompletionStatusCode { get; }

        DateTime TimeStamp { get; }

        IRunLogData RunLogData { get; set; }

        MeasurementData MeasurementData { get; }

        StepEvent StepEv { get; }

        bool IsUserActionEvent { get; }

        bool IsPlateChangeEvent { get; }

        Guid PauseStepId { get; }

        /// <summary>
        /// With a plate change event, the plate to put in.
        /// </summary>
        Guid PlateId { get; }
    }
}
