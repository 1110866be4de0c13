/*
 * Turns a session into instrument commands and follows the run's progress through instrument
 * replies, using a single state field. The engine polls HasNextCommand and GetNextCommand; each
 * state that has a command ready moves to a waiting state once the command is produced, and
 * HandleReply advances the state on UploadMethod, ExecuteMethod, Abort and DoContinue replies.
 * HandleReply also handles measurement data, step events, user action events and plate change
 * events. Pause and plate change events queue user action packages, which the engine takes with
 * GetUserActionPackage. InitializeExecution must come first, because it stores the session that
 * most other methods read.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.Resources;
using Brimerel.MIP.Reader.AscentBase.Domain;
using Brimerel.MIP.Reader.AscentBase.Instrument;
using Brimerel.MIP.Reader.ExecutionEngine;
using KineticLoopStep = Brimerel.MIP.Reader.Domain.KineticLoopStep;
using PauseStep = Brimerel.MIP.Reader.Domain.PauseStep;
using StepExtensionMethods = Brimerel.MIP.Platform.Domain.StepExtensionMethods;
using StepType = Brimerel.MIP.Platform.Domain.StepType;

namespace Brimerel.MIP.Reader.AscentBase.ExecutionEngine
{
    public class ProtocolRunner : ReaderProtocolRunner
    {
        /// <summary>
        /// Protocol runner state
        /// </summary>
        private enum RunnerState
        {
            /// <summary>
            /// Normal flow is InitializeExecution, Uploading, UploadDone, StartingExecution,
            /// Executing, ExecutionDone. A pause that needs the user goes from WaitingUserAction to
            /// UserActionContinue and back to Executing. A requested abort goes through
            /// AbortCalled, AbortRequestSentToInstrument and the two abort response states;
            /// AbortedFromInstrument covers aborts reported by the instrument and lost connections.
            /// </summary>
            Idle,
            InitializeExecution,
            Uploading,
            UploadDone,
            StartingExecution,
            Executing,
            ExecutionDone,
            WaitingUserAction,
            UserActionContinue,
            AbortCalled,
            AbortRequestSentToInstrument,
            AbortInProgressResponseFromInstrumentReceived,
            AbortCompletedResponseFromInstrumentReceived,
            AbortedFromInstrument
        }

        /// <summary>
        /// Step creator
        /// </summary>
        private IExecutableStepCreator _stepCreator;

        /// <summary>
        /// Session
        /// </summary>
        private Session _session;

        /// <summary>
        /// Leave plate in
        /// </summary>
        private bool _leavePlateInAfterExecution;

        /// <summary>
        /// Protocol runner state
        /// </summary>
        private RunnerState _state;

        /// <summary>
        /// UserActionPackages
        /// </summary>
        private readonly Queue<IUserActionPackage> _userActionPackages = new Queue<IUserActionPackage>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtocolRunner"/> class.
        /// </summary>
        /// <param name="stepCreator">Step creator</param>
        public ProtocolRunner(IExecutableStepCreator stepCreator)
        {
            _stepCreator = stepCreator;
            _state = RunnerState.Idle;
        }

        /// <inheritdoc/>
        public override bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0.0m, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false)
        {
            // Always succeeds. The InitializeExecution state makes HasNextCommand true, so the
            // first command sent is the session upload. Clearing the queue drops packages left
            // over from an earlier run.
            _session = session;
            _leavePlateInAfterExecution = leavePlateInAfterExecution;
            _state = RunnerState.InitializeExecution;
            _userActionPackages.Clear();
            
            return true;
        }

        /// <inheritdoc/>
        public override bool IsRunning()
        {
            // Every state except these four counts as running, including InitializeExecution,
            // WaitingUserAction and the states where an abort is still in progress.
            var result = true;
            switch (_state)
            {
                case RunnerState.Idle:
                case RunnerState.ExecutionDone:
                case RunnerState.AbortCompletedResponseFromInstrumentReceived:
                case RunnerState.AbortedFromInstrument:
                    result = false;
                    break;
            }

            return result;
        }

        /// <inheritdoc/>
        public override void Abort(AbortType abortType, IResponse response = null)
        {
            // User and communication-error aborts only mark AbortCalled; the abort request itself
            // is built by the next GetNextCommand. Other abort types change state only while
            // running and only for an Abort response; the response is read only when IsRunning is
            // true.
            if (abortType == AbortType.UserRequest || abortType == AbortType.CommunicationError)
            {
                _state = RunnerState.AbortCalled;
            }
            else
            {
                if (IsRunning() && response.CommandType == CommandType.Abort)
                {
                    _state = RunnerState.AbortedFromInstrument;
                    FireSessionAbortedEvent(abortType, DateTime.UtcNow, response);
                }
            }
        }

        public override void HandleConnectionLost()
        {
            // Only acts while running. It builds a completed, info-only Abort error response with
            // a communication-error run log entry and fires the event with it directly, so the run
            // log is not replaced by the FireSessionAbortedEvent override.
            if (IsRunning())
            {
                var dateTimeNow = DateTime.UtcNow;

                _state = RunnerState.AbortedFromInstrument;
                IRunLogData runLogDataCommunicationError = new RunLogData
                {
                    Severity = Severity.Error,
                    Time = dateTimeNow,
                    StepId = Guid.Empty,
                    Message = Platform_Domain.RunLogConnectionLost,
                    Type = MessageType.CommunicationError,
                };

                IResponse response = new BaseResponse
                {
                    ResponseString = string.Empty,
                    CommandType = CommandType.Abort,
                    IsError = true,
                    IsWarning = false,
                    IsOnlyInfo = true,
                    HasData = false,
                    IsCompleted = true,
                    IsExecuting = false,
                    RunLogData = runLogDataCommunicationError
                };

                var abortArgs = new SessionAbortedEventArgs
                {
                    Time = dateTimeNow,
                    Reponse = response
                };

                FireSessionAbortedEvent(abortArgs);
            }
        }

        /// <inheritdoc/>
        public override bool HandleReply(IResponse response)
        {
            // The order of checks matters: measurement data first, then command replies, step
            // events, user action events and plate change events. Anything else returns false,
            // which makes the engine abort.
            if (response.MeasurementData != null)
            {
                return HandleMeasurementResult(response);
            }

            if (IsCommandResponse(response))
            {
                return HandleCommandResponse(response);
            }

            if (IsStepEvent(response))
            {
                return HandleStepEvent(response);
            }

            if (response.IsUserActionEvent)
            {
                return HandleUserActionEvent(response);
            }

            return response.IsPlateChangeEvent && HandlePlateChangeEvent(response);

        }

        /// <inheritdoc/>
        public override ICommandInformation GetNextCommand(int requestId)
        {
            // Each state with a command ready moves to its waiting state, so the same command is
            // never produced twice. All other states return null. Every command except the upload
            // is marked non-blocking.
            ICommandInformation commandInformation = null;

            switch (_state)
            {
                case RunnerState.InitializeExecution:
                    commandInformation = InstrumentCmdParser.UploadSession(requestId, _session, _leavePlateInAfterExecution);
                    _state = RunnerState.Uploading;
                    break;
                case RunnerState.UploadDone:
                    commandInformation = InstrumentCmdParser.Execute(requestId, _session.Id.ToString());
                    commandInformation.IsBlocking = false;
                    _state = RunnerState.StartingExecution;
                    break;
                case RunnerState.UserActionContinue:
                    commandInformation = InstrumentCmdParser.DoContinue(requestId);
                    commandInformation.IsBlocking = false;
                    _state = RunnerState.Executing;
                    break;
                case RunnerState.AbortCalled:
                    commandInformation = InstrumentCmdParser.CreateAbortRequest(requestId);
                    commandInformation.IsBlocking = false;
                    _state = RunnerState.AbortRequestSentToInstrument;
                    break;
            }

            return commandInformation;
        }

        /// <inheritdoc/>
        public override bool HasNextCommand()
        {
            // True for exactly the four states for which GetNextCommand builds a command.
            var result = false;
            switch (_state)
            {
                case RunnerState.InitializeExecution:
                case RunnerState.UploadDone:
                case RunnerState.UserActionContinue:
                case RunnerState.AbortCalled:
                    result = true;
                    break;
            }

            return result;
        }

        /// <inheritdoc/>
        public override bool IsWaitingUserAction()
        {
            return _state == RunnerState.WaitingUserAction;
        }

        /// <inheritdoc/>
        public override IUserActionPackage GetUserActionPackage()
        {
            // Packages come out oldest first, and null means none is waiting.
            if (_userActionPackages.Any())
            {
                return _userActionPackages.Dequeue();
            }
            return null;
        }

        public override void HandleUserAction(IUserActionPackage userActionPackage)
        {
            // Only a package that needs user action resumes the run. Any other package leaves the
            // state as it is, so the engine then has nothing to send.
            if (userActionPackage.UserAction)
            {
                _state = RunnerState.UserActionContinue;
            }
        }

        protected override bool CreateExecutableStep(IProtocolStep domainStep, uint currentIteration = 0)
        {
            // Builds nothing and always reports success.
            return true;
        }

        protected override IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog = true)
        {
            return _stepCreator.CreateExecutableUserInteractionStep(message, timeExpired, timeExpiredOrUserAction, userAction, wait, addEntryToRunLog);
        }

        protected override void FireSessionAbortedEvent(AbortType abortType, DateTime dateTime, IResponse response)
        {
            // Only a user-requested abort is logged as aborted by the user.
            var abortByUser = abortType == AbortType.UserRequest;
            var abortArgs = new SessionAbortedEventArgs { Time = dateTime };

            if (response != null)
            {
                // The response is changed in place: it is marked info-only, completed and without
                // data, and it gets a new error run log entry. A null response yields an event
                // that carries only the time.
                response.IsOnlyInfo = true;
                response.HasData = false;
                response.IsCompleted = true;
                response.IsExecuting = false;
                response.RunLogData = new RunLogData
                {
                    Severity = Severity.Error,
                    Time = DateTime.UtcNow,
                    StepId = Guid.Empty,
                    Type = abortByUser ? MessageType.SessionAbortedByUser : MessageType.SessionAborted,
                };

                abortArgs.Reponse = response;
            }

            FireSessionAbortedEvent(abortArgs);
        }

        private bool IsCommandResponse(IResponse response)
        {
            // A command reply needs a non-blank command string and a real request id; -1 is
            // reserved for events.
            return !string.IsNullOrWhiteSpace(response.CommandString) && response.RequestId != -1;
        }

        private bool IsStepEvent(IResponse response)
        {
            return response.RequestId == -1 && response.StepEv != null;
        }

        private bool HandleStepEvent(IResponse response)
        {
            // Events for steps that are not in ProtocolSteps are accepted and ignored.
            // SingleOrDefault throws if two steps share the id.
            var currentStep = _session.Protocol.ProtocolSteps.SingleOrDefault(s => s.Id == response.StepEv.StepId);
            if (currentStep == null)
            {
                return true;
            }
            
            switch (response.StepEv.Type)
            {
                case StepEvent.StepEventType.Started:
                    FireStepStartedEvent(currentStep, response.StepEv.TimeStamp);
                    return HandleStepStartedEvent(currentStep);
                case StepEvent.StepEventType.IterationReady:
                    var args = new StepIterationChangedEventArgs
                    {
                        DomainStepId = currentStep.Id,
                        KineticLoopStepId = currentStep.Id,
                        Iteration = Convert.ToInt32(response.StepEv.EventValue) - 1,
                        KineticLoopCount = ((KineticLoopStep)StepExtensionMethods.GetAncestor((Step)_session.GetProtocolStep(currentStep.Id), StepType.KineticLoop, true)).LoopCount
                    };

                    FireCurrentLoopIterationEvent(args);
                    break;
                case StepEvent.StepEventType.Ended:
                    FireStepEndedEvent(currentStep, response.StepEv.TimeStamp);
                    break;
            }

            return true;
        }

        private bool HandleCommandResponse(IResponse response)
        {
            if (response.CommandString.Equals("UploadMethod", StringComparison.InvariantCultureIgnoreCase))
            {
                // An in-progress upload reply is accepted without a state change. A completed one
                // makes Execute the next command by setting UploadDone.
                if (response.IsExecuting)
                {
                    return true;
                }

                if (response.IsCompleted)
                {
                    // An abort asked for during the upload keeps its state, so no execution starts.
                    if (_state == RunnerState.Uploading)
                    {
                        _state = RunnerState.UploadDone;
                    }

                    return true;
                }
            }

            if (response.CommandString.Equals("ExecuteMethod", StringComparison.InvariantCultureIgnoreCase))
            {
                // The first in-progress ExecuteMethod reply marks the run as started.
                if (response.IsExecuting)
                {
                    _state = RunnerState.Executing;
                    FireSessionStartedEvent(response.TimeStamp);
                    return true;
                }

                if (response.IsCompleted)
                {
                    // Completion counts only while Executing, so a run that was aborted meanwhile
                    // is not also reported as executed. An error or warning is reported before the
                    // executed event, timed from the reply's run log.
                    if (_state == RunnerState.Executing)
                    {
                        if (response.IsError || response.IsWarning)
                        {
                            var error = new ExecutionErrorEventArgs
                            {
                                Response = response,
                                Time = response.RunLogData.Time,
                                ErrorMessage = response.CompletionStatusCode.ToString(),
                                IsOnlyWarning = response.IsWarning
                            };
                            FireExecutionErrorEvent(error);
                        }

                        _state = RunnerState.ExecutionDone;
                        FireSessionExecutedEvent(true, response.TimeStamp);
                    }

                    return true;
                }
            }

            // Every completed abort reply is announced as a user request, including aborts that
            // started from a communication error.
            if (response.CommandString.Equals("Abort", StringComparison.InvariantCultureIgnoreCase))
            {
                if (response.IsExecuting)
                {
                    _state = RunnerState.AbortInProgressResponseFromInstrumentReceived;
                    return true;
                }

                if (response.IsCompleted)
                {
                    _state = RunnerState.AbortCompletedResponseFromInstrumentReceived;

                    FireSessionAbortedEvent(AbortType.UserRequest, DateTime.UtcNow, response);
                    return true;
                }
            }

            if (response.CommandString.Equals("DoContinue", StringComparison.InvariantCultureIgnoreCase))
            {
                // Both in-progress and completed continue replies return the run to Executing.
                if (response.IsExecuting)
                {
                    _state = RunnerState.Executing;
                    return true;
                }

                if (response.IsCompleted)
                {
                    _state = RunnerState.Executing;
                    return true;
                }
            }

            // Unknown commands, and replies that are neither executing nor completed, return
            // false, so the engine aborts.
            return false;
        }

        /// <summary>
        /// This instrument returns the data point coordinates as microsteps per well
        /// But we need the data point correction from microsteps to protocol nanometers
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool HandleMeasurementResult(IResponse response)
        {
            // don't scale shakepoint
            if (response.MeasurementData.WellPointX == 0 && response.MeasurementData.WellPointY == 0)
            {
                return true;
            }
            // The factor depends on the plate and step. Each coordinate is multiplied and rounded
            // to the nearest integer, for example 120 microsteps at 2.5 giving 300.
            decimal dataPointCorrectionNmPerMicroStep = Helpers.GetPointDistance(_session, response.MeasurementData.PlateId, response.MeasurementData.StepID);

            response.MeasurementData.WellPointX = Convert.ToInt32(response.MeasurementData.WellPointX * dataPointCorrectionNmPerMicroStep);
            response.MeasurementData.WellPointY = Convert.ToInt32(response.MeasurementData.WellPointY * dataPointCorrectionNmPerMicroStep);

            return true;
        }

        private bool HandleUserActionEvent(IResponse response)
        {
            // The paused step must be a PauseStep in ProtocolSteps; otherwise false is returned
            // and the run aborts.
            var currentStep = _session.Protocol.ProtocolSteps.SingleOrDefault(s => s.Id == response.PauseStepId) as PauseStep;

            if (currentStep == null)
            {
                return false;
            }
            
            CreateUserActionPackage(currentStep);

            return true;
        }

        private bool HandleStepStartedEvent(IProtocolStep currentStep)
        {
            // A started pause that needs no user action is queued here as a timed pause. A pause
            // that waits for the user is queued only when its user action event arrives, and a
            // null UserAction counts as false.
            if (currentStep.Type == StepType.Pause)
            {
                var pauseStep = currentStep as PauseStep;

                if (pauseStep.UserAction ?? false)
                {
                    return true;
                }

                CreateUserActionPackage(pauseStep);
            }

            return true;
        }

        private void CreateUserActionPackage(PauseStep pauseStep)
        {
            // A user action package waits with zero pause time and switches the runner to
            // WaitingUserAction. A timed pause carries its pause time, sets TimeExpired, and
            // leaves the state unchanged.
            var userAction = pauseStep.UserAction ?? false;
            if (userAction)
            {
                _state = RunnerState.WaitingUserAction;
            }
            var userActionPackage = new UserActionPackageBase
            {
                Id = pauseStep.Id,
                Message = pauseStep.Message,
                PauseTime = userAction ? TimeSpan.Zero : pauseStep.PauseTime,
                TimeExpired = !userAction,
                TimeExpiredOrUserAction = false,
                UserAction = userAction,
                AddEntryToRunLog = false
            };
            _userActionPackages.Enqueue(userActionPackage);
        }

        private bool HandlePlateChangeEvent(IResponse response)
        {
            // A plate change always waits for the user and, unlike pauses, adds a run log entry.
            // The message shows the plate name, its number counted from 1 (PlateNumber 0 shows as
            // 1) and the total plate count.
            var plate = _session.PlateLayout.GetPlate(response.PlateId);
            var useInEvent = true;
            _state = RunnerState.WaitingUserAction;

            var userActionPackage = new UserActionPackageBase
            {
                Id = response.PauseStepId,
                Message = string.Format(Platform_Domain.ChangePlateMessage, plate.Name, plate.PlateNumber + 1, _session.PlateLayout.Plates.Count()),
                PauseTime = TimeSpan.Zero,
                TimeExpired = !useInEvent,
                TimeExpiredOrUserAction = false,
                UserAction = useInEvent,
                AddEntryToRunLog = true
            };
            _userActionPackages.Enqueue(userActionPackage);

            return true;
        }
    }
}
