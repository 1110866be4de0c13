using System;
using System.Collections.Generic;

using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    /// <summary>
    /// Base of the instrument engines: sends commands through the executor, handles the
    /// instrument's replies one at a time in the order they came, and hands results, user actions
    /// and events on to the host.
    /// </summary>
    public abstract class ExecutionEngine
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IResultProcessor _resultProcessor;
        private readonly Queue<IInstrumentCommand> _commandQueue = new Queue<IInstrumentCommand>();
        private readonly List<IInstrumentCommand> _sentCommands = new List<IInstrumentCommand>();
        private readonly Queue<IResponse> _responseQueue = new Queue<IResponse>();
        private IInstrumentCommand _blockingCommand;
        private bool _handlingResponses;
        private Session _persistedSession;

        protected ExecutionEngine(IInstrument instrument, ICommandMapper mapper, ICommandExecutor commandExecutor, IResultProcessor resultProcessor, IProtocolRunner protocolRunner, IDomainTypeCatalog catalog, ApplicationVersion applicationVersion)
        {
            Instrument = instrument;
            CommandMapper = mapper;
            ProtocolRunner = protocolRunner;
            Catalog = catalog;
            ApplicationVersion = applicationVersion;
            _commandExecutor = commandExecutor;
            _resultProcessor = resultProcessor;

            _commandExecutor.ReplyReceived += (sender, response) => ReceiveResponse(response);
            protocolRunner.SessionStarted += (sender, e) => SessionStarted?.Invoke(this, e);
            protocolRunner.SessionExecuted += (sender, e) => SessionExecuted?.Invoke(this, e);
            protocolRunner.SessionAborted += (sender, e) => SessionAborted?.Invoke(this, e);
            protocolRunner.StepStarted += (sender, e) => StepStarted?.Invoke(this, e);
            protocolRunner.StepEnded += (sender, e) => StepEnded?.Invoke(this, e);
            protocolRunner.CurrentLoopIteration += (sender, e) => CurrentLoopIteration?.Invoke(this, e);
            protocolRunner.ExecutionError += (sender, e) => FireExecutionErrorEvent(e);
        }

        public event EventHandler<DateTime> SessionStarted;

        public event EventHandler<(bool Success, DateTime Time)> SessionExecuted;

        public event EventHandler<SessionAbortedEventArgs> SessionAborted;

        public event EventHandler<(IProtocolStep Step, DateTime Time)> StepStarted;

        public event EventHandler<(IProtocolStep Step, DateTime Time)> StepEnded;

        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        public event EventHandler<SessionAbortedEventArgs> AbortCompleted;

        public event EventHandler<SessionAbortedEventArgs> QuitFromInstrument;

        /// <summary>
        /// A pause or a plate change to show the user.
        /// </summary>
        public event EventHandler<IUserActionPackage> UserActionRequested;

        /// <summary>
        /// A reply to an ordinary instrument command.
        /// </summary>
        public event EventHandler<IResponse> NonProtocolReply;

        protected IInstrument Instrument { get; }

        protected ICommandMapper CommandMapper { get; }

        protected IProtocolRunner ProtocolRunner { get; }

        protected IDomainTypeCatalog Catalog { get; }

        protected ApplicationVersion ApplicationVersion { get; }

        protected bool Aborting { get; set; }

        /// <summary>
        /// Starts running the session on the instrument; false if it could not start.
        /// </summary>
        public abstract bool ExecuteSession(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0.0m, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false);

        public abstract Tuple<bool, BeamType> GetBeamType();

        public abstract void AppShutDown();

        /// <summary>
        /// Takes the user's answer to a package.
        /// </summary>
        public abstract void HandleUserAction(IUserActionPackage userActionPackage);

        public abstract void Abort(AbortType abortType, IResponse response = null);

        public abstract void HandleConnectionLost();

        /// <summary>
        /// Pauses or resumes the run, where the engine can.
        /// </summary>
        public abstract void PauseExecution(bool pause);

        /// <summary>
        /// Whether the engine can pause a run.
        /// </summary>
        public abstract bool HasPauseExecution();

        /// <summary>
        /// Sends the commands in order and keeps them for matching. A blocking command holds the
        /// commands behind it until its reply completes; nothing is sent while the instrument is
        /// not taking commands.
        /// </summary>
        public void ExecuteCommands(Queue<IInstrumentCommand> commands)
        {
            foreach (var command in commands)
            {
                _commandQueue.Enqueue(command);
            }

            SendQueuedCommands();
        }

        protected abstract IInstrumentCommand SearchMatching(IEnumerable<IInstrumentCommand> commands, IResponse responseTo);

        protected abstract void HandleResponse(IResponse response);

        protected abstract void ExecuteEak();

        protected abstract void SetPlateAccelerationToDefault();

        /// <summary>
        /// From now on, results go to the result processor for this session.
        /// </summary>
        protected void StartPersisting(Session session)
        {
            _persistedSession = session;
        }

        /// <summary>
        /// Drops the commands not yet sent and the replies not yet handled.
        /// </summary>
        protected void ClearCmdAndResponseQueues()
        {
            _commandQueue.Clear();
            _responseQueue.Clear();
        }

        /// <summary>
        /// The sent command that the reply answers, or null; a completed reply retires it.
        /// </summary>
        protected IInstrumentCommand FindMatching(IResponse response)
        {
            var matching = SearchMatching(_sentCommands, response);
            if (matching != null && response.IsCompleted)
            {
                _sentCommands.Remove(matching);
                if (matching == _blockingCommand)
                {
                    _blockingCommand = null;
                    SendQueuedCommands();
                }
            }

            return matching;
        }

        protected void HandleNonProtocolReply(IResponse response)
        {
            NonProtocolReply?.Invoke(this, response);
        }

        protected void StartUserAction(IUserActionPackage userActionPackage)
        {
            UserActionRequested?.Invoke(this, userActionPackage);
        }

        protected void FireExecutionErrorEvent(ExecutionErrorEventArgs args)
        {
            ExecutionError?.Invoke(this, args);
        }

        protected void FireAbortCompletedEvent(SessionAbortedEventArgs args)
        {
            AbortCompleted?.Invoke(this, args);
        }

        protected void FireQuitFromInstrumentEvent(SessionAbortedEventArgs args)
        {
            QuitFromInstrument?.Invoke(this, args);
        }

        private void SendQueuedCommands()
        {
            while (_blockingCommand == null && Instrument.TakingCommands && _commandQueue.Count > 0)
            {
                var command = _commandQueue.Dequeue();
                _sentCommands.Add(command);
                if (command.Command.IsBlocking)
                {
                    _blockingCommand = command;
                }

                _commandExecutor.Send(command);
            }
        }

        /// <summary>
        /// A reply that comes while another is being handled, as when the instrument answers from
        /// inside the send, waits behind it.
        /// </summary>
        private void ReceiveResponse(IResponse response)
        {
            _responseQueue.Enqueue(response);
            if (_handlingResponses)
            {
                return;
            }

            _handlingResponses = true;
            try
            {
                while (_responseQueue.Count > 0)
                {
                    var next = _responseQueue.Dequeue();
                    HandleResponse(next);
                    if (next.HasData)
                    {
                        _resultProcessor.ProcessResult(_persistedSession, next);
                    }
                }
            }
            finally
            {
                _handlingResponses = false;
            }
        }
    }
}
