namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A command for the instrument: its name, its request id and what the instrument needs
    /// with it.
    /// </summary>
    public interface ICommandInformation
    {
        int RequestId { get; }

        string CommandString { get; }

        CommandType CommandType { get; }

        object[] Arguments { get; }

        /// <summary>
        /// A blocking command holds the commands behind it until its reply completes.
        /// </summary>
        bool IsBlocking { get; set; }
    }

    public class CommandInformation : ICommandInformation
    {
        public int RequestId { get; set; }

        public string CommandString { get; set; }

        public CommandType CommandType { get; set; }

        public object[] Arguments { get; set; }

        public bool IsBlocking { get; set; }
    }

    /// <summary>
    /// A command as sent to the instrument.
    /// </summary>
    public interface IInstrumentCommand
    {
        ICommandInformation Command { get; }

        void ReplyReceived(IResponse response);

        void HandleEnd(bool isError, bool isWarning, int completionStatusCode);
    }
}
