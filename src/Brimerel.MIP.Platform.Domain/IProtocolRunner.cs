using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Decides the commands of a run and takes the instrument's replies to it.
    /// </summary>
    public interface IProtocolRunner
    {
        event EventHandler<DateTime> SessionStarted;

        event EventHandler<(bool Success, DateTime Time)> SessionExecuted;

        event EventHandler<SessionAbortedEventArgs> SessionAborted;

        event EventHandler<(IProtocolStep Step, DateTime Time)> StepStarted;

        event EventHandler<(IProtocolStep Step, DateTime Time)> StepEnded;

        event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight, bool useOpticalResponseCorrection, bool checkPlateInserted);

        bool IsRunning();

        bool IsWaitingUserAction();

        void Abort(AbortType abortType, IResponse response);

        void HandleConnectionLost();

        /// <summary>
        /// False when the reply fits nothing the runner expects.
        /// </summary>
        bool HandleReply(IResponse response);

        bool HasNextCommand();

        ICommandInformation GetNextCommand(int requestId);

        IUserActionPackage GetUserActionPackage();

        void HandleUserAction(IUserActionPackage userActionPackage);
    }
}
