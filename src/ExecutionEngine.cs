/*
 * Runs a session on the instrument by taking one command at a time from the protocol runner,
 * mapping it to an instrument command and executing it, then routing each instrument response
 * either back to the runner or to standalone command handling. ExecuteSession initializes the
 * runner and sends its first command. Later runner commands go out through ExecuteRunnerCommand
 * after a response, a user action or an abort has advanced the runner, so the runner's state
 * decides what is sent next. Responses are matched to sent commands by request id. An unmatched
 * response is treated as an instrument event while a protocol runs, and otherwise as an abort or
 * quit notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.AscentBase.Domain;
using Brimerel.MIP.Reader.AscentBase.Instrument;

namespace Brimerel.MIP.Reader.AscentBase.ExecutionEngine
{
    public class ExecutionEngine : Platform.ExecutionEngine.ExecutionEngine
    {
        public ExecutionEngine(IInstrument instrument, ICommandMapper mapper, ICommandExecutor commandExecutor, IResultProcessor resultProcessor, IProtocolRunner protocolRunner, IDomainTypeCatalog catalog, ApplicationVersion applicationVersion)
            : base(instrument, mapper, commandExecutor, resultProcessor, protocolRunner, catalog, applicationVersion)
        {
        }

        /// <inheritdoc/>
        public override bool ExecuteSession(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0.0m, bool useOpticalResponseCorrection = false, bool checkPlateInserted = false)
        {
            // Persisting starts before the runner is asked to initialize, and it still starts when
            // the runner then refuses to run.
            StartPersisting(session);

            // Only one command is sent from here; each further runner command is sent when a
            // response or a user action moves the runner to a state that has one ready.
            var couldStart = ProtocolRunner.InitializeExecution(session, leavePlateInAfterExecution, trayZHeight, useOpticalResponseCorrection, checkPlateInserted);
            if (couldStart)
            {
                ExecuteRunnerCommand();
            }

            return couldStart;
        }

        public override Tuple<bool, BeamType> GetBeamType()
        {
            // Never reports failure: the flag is always true and the beam comes straight from the
            // instrument.
            return new Tuple<bool, BeamType>(true, Instrument.Beam);
        }

        public override void AppShutDown()
        {
            //no optics to go to shutdown, nothing to do in execution engine
        }

        public override void HandleUserAction(IUserActionPackage userActionPackage)
        {
            // The runner is updated first so that ExecuteRunnerCommand sees its new state and can
            // send the resulting command, for example a continue after the user confirmed a pause.
            ProtocolRunner.HandleUserAction(userActionPackage);
            ExecuteRunnerCommand();
        }

        public override void Abort(AbortType abortType, IResponse response = null)
        {
            Instrument.WriteToLog(">>", "Ascent ExecutionEngine.Abort()", Instrument.SerialNumber);

            // The flag is set and the queues are cleared before the runner is told, so pending
            // commands and responses are dropped. The runner may then have an abort request ready,
            // which the following call sends.
            Aborting = true;
            ClearCmdAndResponseQueues();
            ProtocolRunner.Abort(abortType, response);

            ExecuteRunnerCommand();
        }

        public override void HandleConnectionLost()
        {
            Instrument.WriteToLog(">>", "Ascent ExecutionEngine.HandleConnectionLost()", Instrument.SerialNumber);

            // Unlike Abort, no runner command is sent afterwards; only the queues are cleared and
            // the runner is informed.
            ClearCmdAndResponseQueues();
            ProtocolRunner.HandleConnectionLost();
        }

        /// <inheritdoc/>
        public override void PauseExecution(bool pause)
        {
        }

        /// <inheritdoc/>
        public override bool HasPauseExecution()
        {
            return false;
        }

        protected override IInstrumentCommand SearchMatching(IEnumerable<IInstrumentCommand> commands, IResponse responseTo)
        {
            // A request id of -1 marks an unsolicited instrument event, which never matches a sent
            // command. Otherwise the first command carrying the same request id receives the
            // reply, and null is returned when none does.
            if (responseTo.RequestId != -1)
            {
                var matching = commands.FirstOrDefault(c => c.Command != null && c.Command.RequestId == responseTo.RequestId);
                if (matching != null)
                {
                    matching.ReplyReceived(responseTo);
                }

                return matching;
            }

            return null;
        }

        protected override void HandleResponse(IResponse response)
        {
            if (response.IsOnlyInfo)
            {
                return;
            }

            var matching = FindMatching(response);

            if (matching != null)
            {
                // With no protocol running, or while it waits for the user, a matched response
                // belongs to a standalone command. It is handled as a non-protocol reply, its
                // command is ended once completed, and any follow-up commands the mapper holds are
                // executed.
                if (!ProtocolRunner.IsRunning() || ProtocolRunner.IsWaitingUserAction())
                {
                    HandleNonProtocolReply(response);

                    if (response.IsCompleted)
                    {
                        matching.HandleEnd(response.IsError, response.IsWarning, response.CompletionStatusCode);
                    }
                    
                    Queue<IInstrumentCommand> commands;                    
                    if (CommandMapper.HasMoreCommands(out commands))
                    {
                        ExecuteCommands(commands);
                    }

                    // A completed ExitToBCRHL7 reply stops the instrument from taking commands,
                    // after any follow-up commands were already handed off above.
                    if (response.CommandType == CommandType.ExitToBCRHL7 && response.IsCompleted)
                    {
                        Instrument.TakingCommands = false;
                    }
                }
                else
                {
                    // During a run the command is ended first and then the runner judges the
                    // reply. On acceptance one queued user action package, if any, is started
                    // before the next runner command is sent. A rejected reply aborts as a
                    // communication error.
                    if (response.IsCompleted)
                    {
                        matching.HandleEnd(response.IsError, response.IsWarning, response.CompletionStatusCode);
                    }

                    if (ProtocolRunner.HandleReply(response))
                    {
                        IUserActionPackage userActionPackage = ProtocolRunner.GetUserActionPackage();
                        if (userActionPackage != null)
                        {
                            StartUserAction(userActionPackage);
                        }

                        ExecuteRunnerCommand();
                    }
                    else
                    {
                        Abort(AbortType.CommunicationError, response);
                    }
                }
            }
            else
            {
                // An unmatched response during a run is an instrument event such as a step event,
                // measurement data, a pause or a plate change. If the runner rejects it, the run
                // aborts as an instrument error.
                if (ProtocolRunner.IsRunning() || ProtocolRunner.IsWaitingUserAction())
                {
                    if (ProtocolRunner.HandleReply(response))
                    {
                        IUserActionPackage userActionPackage = ProtocolRunner.GetUserActionPackage();
                        if (userActionPackage != null)
                        {
                            StartUserAction(userActionPackage);
                        }

                        ExecuteRunnerCommand();
                    }
                    else
                    {
                        Abort(AbortType.InstrumentErrorInProtocol, response);
                    }
                }
                else
                {
                    // With no run active, the runner is told of the instrument abort first, and
                    // then the response type decides which notifications follow.
                    ProtocolRunner.Abort(AbortType.InstrumentErrorInProtocol, response);

                    // A completed Abort response reports its status as an error or warning when
                    // flagged, runs the EAK and plate acceleration steps (both empty here), and
                    // then announces that the abort is complete.
                    if (response.CommandType == CommandType.Abort && response.IsCompleted)
                    {
                        if (response.IsWarning || response.IsError)
                        {
                            var error = new ExecutionErrorEventArgs
                            {
                                Response = response,
                                Time = DateTime.UtcNow,
                                ErrorMessage = response.CompletionStatusCode.ToString(),
                                IsOnlyWarning = response.IsWarning
                            };
                            FireExecutionErrorEvent(error);
                        }

                        ExecuteEak();
                        SetPlateAccelerationToDefault();

                        FireAbortCompletedEvent(new SessionAbortedEventArgs { Reponse = response });
                    }
                    else if (response.CommandType == CommandType.ExitToBCRHL7)
                    {
                        // An unsolicited exit drops all queued work, aborts the runner without a
                        // response and stops command intake, then fires the quit event before the
                        // abort-completed event.
                        ClearCmdAndResponseQueues();
                        ProtocolRunner.Abort(AbortType.InstrumentErrorInProtocol, null);
                        Instrument.TakingCommands = false;
                        FireQuitFromInstrumentEvent(new SessionAbortedEventArgs {Reponse = response});
                        FireAbortCompletedEvent(new SessionAbortedEventArgs {Reponse = response});

                    }
                }
            }
        }

        private void ExecuteRunnerCommand()
        {
            if (ProtocolRunner.HasNextCommand())
            {
                // The request id is reserved before the runner builds the command, so the command
                // carries the id that SearchMatching later uses to pair it with its reply.
                var requestId = CommandMapper.GetNextRequestId();
                ICommandInformation commandInformation = ProtocolRunner.GetNextCommand(requestId);
                IInstrumentCommand instrumentCommand = CommandMapper.Map(commandInformation);
                var instrumentCommands = new Queue<IInstrumentCommand>();
                instrumentCommands.Enqueue(instrumentCommand);

                ExecuteCommands(instrumentCommands);
            }
        }

        /// <summary>
        /// Empty here, so the abort branch of HandleResponse calls it without effect.
        /// </summary>
        protected override void ExecuteEak()
        {
        }

        /// <summary>
        /// Empty here as well.
        /// </summary>
        protected override void SetPlateAccelerationToDefault()
        {
        }
    }
}
