/*
 * Declares the contract a reader protocol runner fulfils and owns the seven events it reports
 * through. Derived runners implement the abstract members: they load a session, hand out commands
 * through HasNextCommand and GetNextCommand, take replies through HandleReply, and handle user
 * actions, aborts and a lost connection. A C# event can only be invoked from the class that
 * declares it. So derived runners raise each event through the protected Fire methods here, and
 * each of those methods simply forwards its arguments to subscribers.
 */
using System;

using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.ExecutionEngine
{
    /// <summary>
    /// Base of the readers' protocol runners: the runner's members, and the events it raises.
    /// </summary>
    public abstract class ReaderProtocolRunner : IProtocolRunner
    {
        public event EventHandler<DateTime> SessionStarted;

        public event EventHandler<(bool Success, DateTime Time)> SessionExecuted;

        public event EventHandler<SessionAbortedEventArgs> SessionAborted;

        public event EventHandler<(IProtocolStep Step, DateTime Time)> StepStarted;

        public event EventHandler<(IProtocolStep Step, DateTime Time)> StepEnded;

        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        public abstract bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight, bool useOpticalResponseCorrection, bool checkPlateInserted);

        public abstract bool IsRunning();

        public abstract bool IsWaitingUserAction();

        public abstract void Abort(AbortType abortType, IResponse response);

        public abstract void HandleConnectionLost();

        public abstract bool HandleReply(IResponse response);

        public abstract bool HasNextCommand();

        public abstract ICommandInformation GetNextCommand(int requestId);

        public abstract IUserActionPackage GetUserActionPackage();

        public abstract void HandleUserAction(IUserActionPackage userActionPackage);

        protected abstract bool CreateExecutableStep(IProtocolStep domainStep, uint currentIteration);

        protected abstract IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog);

        /// <summary>
        /// Marks the reply, if there is one, as the abort's entry and raises SessionAborted.
        /// </summary>
        protected abstract void FireSessionAbortedEvent(AbortType abortType, DateTime dateTime, IResponse response);

        /// <summary>
        /// This concrete overload is the only code that can raise SessionAborted. The abstract
        /// overload above leaves it to the derived runner to build the arguments from the abort
        /// type, time and reply, and then call this one.
        /// </summary>
        protected void FireSessionAbortedEvent(SessionAbortedEventArgs args)
        {
            // The null-conditional call makes raising with no subscribers a no-op. Handlers run
            // synchronously, so the runner carries on only after every handler has returned.
            SessionAborted?.Invoke(this, args);
        }

        protected void FireSessionStartedEvent(DateTime time)
        {
            SessionStarted?.Invoke(this, time);
        }

        protected void FireSessionExecutedEvent(bool success, DateTime time)
        {
            SessionExecuted?.Invoke(this, (success, time));
        }

        protected void FireStepStartedEvent(IProtocolStep step, DateTime time)
        {
            StepStarted?.Invoke(this, (step, time));
        }

        protected void FireStepEndedEvent(IProtocolStep step, DateTime time)
        {
            StepEnded?.Invoke(this, (step, time));
        }

        protected void FireCurrentLoopIterationEvent(StepIterationChangedEventArgs args)
        {
            CurrentLoopIteration?.Invoke(this, args);
        }

        protected void FireExecutionErrorEvent(ExecutionErrorEventArgs args)
        {
            ExecutionError?.Invoke(this, args);
        }
    }
}
