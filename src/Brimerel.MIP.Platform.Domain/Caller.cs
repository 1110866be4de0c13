using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The instrument as the host knows it.
    /// </summary>
    public interface IInstrument
    {
        BeamType Beam { get; }

        string SerialNumber { get; }

        /// <summary>
        /// False once the instrument has quit to BCR/HL7; nothing is sent to it then.
        /// </summary>
        bool TakingCommands { get; set; }

        void WriteToLog(string direction, string message, string serialNumber);
    }

    /// <summary>
    /// The connection to the instrument: sends its commands and delivers its replies.
    /// </summary>
    public interface ICommandExecutor
    {
        event EventHandler<IResponse> ReplyReceived;

        void Send(IInstrumentCommand command);
    }

    /// <summary>
    /// Receives the results of the session being persisted.
    /// </summary>
    public interface IResultProcessor
    {
        void ProcessResult(Session session, IResponse result);
    }

    public interface ICommandMapper
    {
        int GetNextRequestId();

        IInstrumentCommand Map(ICommandInformation commandInformation);

        /// <summary>
        /// Hands over the ordinary commands that wait to be sent, if there are any.
        /// </summary>
        bool HasMoreCommands(out Queue<IInstrumentCommand> commands);
    }

    public interface IDomainTypeCatalog
    {
    }

    public class ApplicationVersion
    {
    }

    public interface IExecutableStep
    {
    }

    public interface IExecutableStepCreator
    {
        IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog);
    }
}
