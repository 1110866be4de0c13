using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.AscentBase.Instrument
{
    /// <summary>
    /// Builds the reader's run commands; each is blocking unless the caller says otherwise, and
    /// the instrument's replies carry the same names.
    /// </summary>
    public static class InstrumentCmdParser
    {
        /// <summary>
        /// "UploadMethod", carrying the session and the leave-plate-in flag.
        /// </summary>
        public static ICommandInformation UploadSession(int requestId, Session session, bool leavePlateInAfterExecution)
        {
            return Create(requestId, CommandType.UploadMethod, session, leavePlateInAfterExecution);
        }

        /// <summary>
        /// "ExecuteMethod", carrying the session id.
        /// </summary>
        public static ICommandInformation Execute(int requestId, string sessionId)
        {
            return Create(requestId, CommandType.ExecuteMethod, sessionId);
        }

        public static ICommandInformation DoContinue(int requestId)
        {
            return Create(requestId, CommandType.DoContinue);
        }

        public static ICommandInformation CreateAbortRequest(int requestId)
        {
            return Create(requestId, CommandType.Abort);
        }

        private static ICommandInformation Create(int requestId, CommandType commandType, params object[] arguments)
        {
            return new CommandInformation
            {
                RequestId = requestId,
                CommandString = commandType.ToString(),
                CommandType = commandType,
                Arguments = arguments,
                IsBlocking = true
            };
        }
    }
}
