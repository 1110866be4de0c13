/*
 * CommandMapper.Map wraps each command information in one of these; the engine keeps it among the
 * sent commands and reads Command.IsBlocking to decide whether later commands wait.
 */
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    /// A command sent to the instrument, with its last reply and how it ended.
    /// </summary>
    public class InstrumentCommand : IInstrumentCommand
    {
        public InstrumentCommand(ICommandInformation command)
        {
            Command = command;
        }

        public ICommandInformation Command { get; }

        public IResponse Reply { get; private set; }

        public bool IsEnded { get; private set; }

        public bool IsError { get; private set; }

        public bool IsWarning { get; private set; }

        public int CompletionStatusCode { get; private set; }

        public void ReplyReceived(IResponse response)
        {
            // Each call overwrites the previous reply, so only the latest is kept.
            Reply = response;
        }

        public void HandleEnd(bool isError, bool isWarning, int completionStatusCode)
        {
            // Once set, IsEnded never returns to false; a repeat call only overwrites the outcome.
            IsEnded = true;
            IsError = isError;
            IsWarning = isWarning;
            CompletionStatusCode = completionStatusCode;
        }
    }
}
