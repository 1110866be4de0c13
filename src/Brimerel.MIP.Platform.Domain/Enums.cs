namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Why a run is aborted.
    /// </summary>
    public enum AbortType
    {
        UserRequest,
        CommunicationError,
        InstrumentErrorInProtocol
    }

    /// <summary>
    /// The instrument's optics.
    /// </summary>
    public enum BeamType
    {
        Single,
        Dual
    }

    /// <summary>
    /// The instrument command that a command or a reply belongs to; None for any other.
    /// </summary>
    public enum CommandType
    {
        None,
        UploadMethod,
        ExecuteMethod,
        DoContinue,
        Abort,
        ExitToBCRHL7
    }

    /// <summary>
    /// Severity of a run log entry.
    /// </summary>
    public enum Severity
    {
        Warning,
        Error
    }

    /// <summary>
    /// What a run log entry tells of.
    /// </summary>
    public enum MessageType
    {
        CommunicationError,
        SessionAbortedByUser,
        SessionAborted
    }

    /// <summary>
    /// The kind of a protocol step.
    /// </summary>
    public enum StepType
    {
        Pause,
        KineticLoop,
        Measurement
    }
}
