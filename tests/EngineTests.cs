/*
 * Tests the engine's runs with _reader serving as both instrument and command executor, alongside
 * a CommandMapper, while the test class itself acts as the result processor. _reader answers every
 * command synchronously from inside Send. A whole run therefore plays out inside ExecuteSession,
 * up to its first wait for the user. Each test then asserts on what was recorded: commands sent,
 * engine events as strings, measurement results and requested user-action packages. xUnit creates
 * a new instance per test, so every list starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.Resources;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Reader.AscentBase.ExecutionEngine;
using Brimerel.MIP.Reader.Domain;
using Stubs;
using Xunit;

using Engine = Brimerel.MIP.Reader.AscentBase.ExecutionEngine.ExecutionEngine;

namespace Tests
{
    /// <summary>
    /// The engine's runs, joined as the example joins it, with the reader's stand-in.
    /// </summary>
    public class EngineTests : IResultProcessor
    {
        private readonly ReaderStandIn _reader = new ReaderStandIn();
        private readonly CommandMapper _mapper = new CommandMapper();
        private readonly Engine _engine;
        /// <summary>
        /// Each engine event is recorded as a short string, so a test can compare the whole ordered
        /// sequence at once.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        private readonly List<IUserActionPackage> _packages = new List<IUserActionPackage>();
        private readonly List<MeasurementData> _results = new List<MeasurementData>();
        /// <summary>
        /// Set by ProcessResult, so a test can check that results arrive with the session that is
        /// running.
        /// </summary>
        private Session _resultSession;

        public EngineTests()
        {
            // _reader is passed twice, once as the instrument and once as the executor of
            // commands, and this class is passed as the result processor.
            _engine = new Engine(_reader, _mapper, _reader, this, new ProtocolRunner(null), null, null);
            _engine.SessionStarted += (sender, e) => _events.Add("SessionStarted");
            _engine.StepStarted += (sender, e) => _events.Add("StepStarted " + e.Step.Type);
            _engine.StepEnded += (sender, e) => _events.Add("StepEnded " + e.Step.Type);
            _engine.CurrentLoopIteration += (sender, e) => _events.Add($"Iteration {e.Iteration} of {e.KineticLoopCount}");
            _engine.ExecutionError += (sender, e) => _events.Add($"ExecutionError {e.ErrorMessage} {e.IsOnlyWarning}");
            _engine.SessionExecuted += (sender, e) => _events.Add("SessionExecuted");
            // Recording the run log entry's type lets abort tests tell a user abort, an instrument
            // abort and a communication error apart.
            _engine.SessionAborted += (sender, e) => _events.Add("SessionAborted " + e.Reponse.RunLogData.Type);
            _engine.AbortCompleted += (sender, e) => _events.Add("AbortCompleted");
            _engine.QuitFromInstrument += (sender, e) => _events.Add("QuitFromInstrument");
            _engine.NonProtocolReply += (sender, e) => _events.Add("Reply " + e.CommandString);
            // Packages are only collected, not answered, so a run waiting for the user stays
            // waiting until a test calls HandleUserAction.
            _engine.UserActionRequested += (sender, e) => _packages.Add(e);
        }

        private IEnumerable<string> Sent => _reader.Sent.Select(c => c.CommandString);

        void IResultProcessor.ProcessResult(Session session, IResponse result)
        {
            _resultSession = session;
            _results.Add(result.MeasurementData);
        }

        [Fact]
        public void RunSession()
        {
            // The run yields the step's Started event, three measurement replies and the Ended
            // event, then the completion of ExecuteMethod.
            var session = Run(1, new MeasurementStep { PointDistance = 2.5m });

            // UploadMethod goes out first, and the uploaded session itself is its first argument.
            Assert.Equal(new[] { "UploadMethod", "ExecuteMethod" }, Sent);
            Assert.Same(session, _reader.Sent[0].Arguments[0]);
            Assert.Equal(new[] { "SessionStarted", "StepStarted Measurement", "StepEnded Measurement", "SessionExecuted" }, _events);
            // 101 and 303 microsteps make 252.5 and 757.5 nm, rounded half to even; the shake point stays.
            Assert.Equal(new[] { (0, 0), (252, 758), (758, 252) }, _results.Select(r => (r.WellPointX, r.WellPointY)));
            Assert.Same(session, _resultSession);
        }

        [Fact]
        public void RunEndingWithAWarningRaisesExecutionErrorFirst()
        {
            // _reader gives the final completion reply IsWarning and code 7. The engine must
            // report this as an ExecutionError with IsOnlyWarning true, before SessionExecuted.
            _reader.WarningCode = 7;
            Run(1);

            Assert.Equal(new[] { "SessionStarted", "ExecutionError 7 True", "SessionExecuted" }, _events);
        }

        [Fact]
        public void KineticLoopProgress()
        {
            Run(1, new KineticLoopStep(new MeasurementStep()) { LoopCount = 2 });

            // Two iteration events, numbered 0 and 1 against a count of 2, are expected. No step
            // events are expected for the measurement nested in the loop.
            Assert.Equal(new[] { "SessionStarted", "StepStarted KineticLoop", "Iteration 0 of 2", "Iteration 1 of 2", "StepEnded KineticLoop", "SessionExecuted" }, _events);
        }

        [Fact]
        public void Pauses()
        {
            // Only the second pause makes _reader wait, but both pauses produce a package for the
            // user. The timed one carries TimeExpired and the 5-second pause time.
            Run(1, new PauseStep { PauseTime = TimeSpan.FromSeconds(5) }, new PauseStep { UserAction = true });
            var timed = _packages[0];
            var user = _packages[1];

            Assert.Equal((true, TimeSpan.FromSeconds(5)), (timed.TimeExpired, timed.PauseTime));
            Assert.True(user.UserAction);
            _engine.HandleUserAction(timed);
            Assert.Equal("StepStarted Pause", _events.Last());
            // Handling the timed package sends nothing to _reader: only UploadMethod and
            // ExecuteMethod have gone out.
            Assert.Equal(2, _reader.Sent.Count);
            _engine.HandleUserAction(user);
            // Only the user-action package makes the engine send DoContinue, which lets _reader
            // play out the rest of the run.
            Assert.Equal("DoContinue", Sent.Last());
            Assert.Equal("SessionExecuted", _events.Last());
        }

        [Fact]
        public void PlateChange()
        {
            var session = Run(2, new MeasurementStep());
            var package = Assert.Single(_packages);

            // Before the second plate, _reader sends a plate-change event and waits. The message
            // names the plate and counts plates from 1, though Run numbers them from 0.
            Assert.Equal("Insert P2, plate 2 of 2.", package.Message);
            _engine.HandleUserAction(package);
            Assert.Equal("SessionExecuted", _events.Last());
            Assert.Equal(session.PlateLayout.Plates[1].Id, _results.Last().PlateId);
        }

        [Fact]
        public void UserAbortDropsWhatIsQueuedAndSendsTheAbortRequest()
        {
            // Abort is requested from inside the StepStarted handler, while _reader is still
            // sending the run. No StepEnded and no measurement result may follow.
            _engine.StepStarted += (sender, e) => _engine.Abort(AbortType.UserRequest);
            Run(1, new MeasurementStep());

            Assert.Equal(new[] { "UploadMethod", "ExecuteMethod", "Abort" }, Sent);
            Assert.Equal(new[] { "SessionStarted", "StepStarted Measurement", "SessionAborted SessionAbortedByUser" }, _events);
            Assert.Empty(_results);
        }

        [Fact]
        public void UserAbortWhileTheUploadRunsStartsNoExecution()
        {
            // This fires between the upload's executing and completed replies. The engine must
            // then send no ExecuteMethod and never raise SessionStarted.
            _reader.ReplyReceived += (sender, e) =>
            {
                if (e.CommandType == CommandType.UploadMethod && e.IsExecuting)
                {
                    _engine.Abort(AbortType.UserRequest);
                }
            };
            Run(1, new MeasurementStep());

            Assert.Equal(new[] { "UploadMethod", "Abort" }, Sent);
            Assert.Equal(new[] { "SessionAborted SessionAbortedByUser" }, _events);
        }

        [Fact]
        public void ReplyTheRunnerCannotPlaceDuringARunAbortsIt()
        {
            // The ordinary command goes out from inside the UserActionRequested handler, before
            // the package is answered. Compare the test further down, where the same command is
            // sent after the run has settled into its wait and its reply simply goes to the host.
            _engine.UserActionRequested += (sender, package) =>
            {
                Execute(Ordinary("ReadTemperature"));
                _engine.HandleUserAction(package);
            };
            Run(1, new PauseStep { UserAction = true });

            Assert.Equal(new[] { "UploadMethod", "ExecuteMethod", "ReadTemperature", "DoContinue", "Abort" }, Sent);
            Assert.Equal(new[] { "SessionStarted", "StepStarted Pause", "SessionAborted SessionAbortedByUser" }, _events);
        }

        [Fact]
        public void AbortFromTheInstrumentDuringARun()
        {
            Run(1, new PauseStep { UserAction = true });
            // An Abort with request id -1 comes from the panel rather than in answer to a command.
            // The engine must abort the run with the instrument's abort type and send nothing.
            _reader.SendFromPanel(new BaseResponse { RequestId = -1, CommandString = "Abort", CommandType = CommandType.Abort, IsCompleted = true });

            Assert.Equal("SessionAborted SessionAborted", _events.Last());
            Assert.Equal(2, _reader.Sent.Count);
        }

        [Fact]
        public void ConnectionLost()
        {
            Run(1, new PauseStep { UserAction = true });
            IRunLogData entry = null;
            _engine.SessionAborted += (sender, e) => entry = e.Reponse.RunLogData;
            _engine.HandleConnectionLost();
            // The second call raises nothing, so exactly one SessionAborted is recorded.
            _engine.HandleConnectionLost();

            Assert.Equal(Platform_Domain.RunLogConnectionLost, entry.Message);
            Assert.Single(_events, "SessionAborted CommunicationError");
            Assert.Equal(2, _reader.Sent.Count);
        }

        [Fact]
        public void OrdinaryCommands()
        {
            var read = Ordinary("ReadTemperature");
            _mapper.Hold(new CommandInformation { RequestId = _mapper.GetNextRequestId(), CommandString = "ExitToBCRHL7", CommandType = CommandType.ExitToBCRHL7 });
            // An info-only Abort from the panel must raise no event at all.
            _reader.SendFromPanel(new BaseResponse { RequestId = -1, CommandType = CommandType.Abort, IsCompleted = true, IsOnlyInfo = true });
            Execute(read);
            Execute(Ordinary("ReadTemperature"));

            Assert.Equal(new[] { "Reply ReadTemperature", "Reply ExitToBCRHL7" }, _events);
            Assert.True(read.IsEnded);
            // After the ExitToBCRHL7 reply, the engine has turned off _reader.TakingCommands. The
            // second ReadTemperature is never sent, leaving two commands in all.
            Assert.False(_reader.TakingCommands);
            Assert.Equal(2, _reader.Sent.Count);
        }

        [Fact]
        public void OrdinaryCommandWhileTheRunWaitsForTheUserGoesToTheHost()
        {
            Run(1, new PauseStep { UserAction = true });
            Execute(Ordinary("ReadTemperature"));
            _engine.HandleUserAction(_packages.Single());

            // Skip(2) passes over SessionStarted and the pause's StepStarted, which precede the
            // host's command.
            Assert.Equal(new[] { "Reply ReadTemperature", "StepEnded Pause", "SessionExecuted" }, _events.Skip(2));
        }

        [Fact]
        public void BlockingCommandHoldsTheCommandsBehindItUntilItsReplyCompletes()
        {
            // Counts the commands sent by the time the two new commands have been queued from
            // inside First's reply handler.
            var sentWhenQueued = 0;
            _engine.NonProtocolReply += (sender, reply) =>
            {
                if (reply.CommandString == "First")
                {
                    Execute(Ordinary("Blocking"), Ordinary("Behind"));
                    sentWhenQueued = _reader.Sent.Count;
                }
            };
            Execute(Ordinary("First"));

            // At that point only First and Blocking have gone out. Behind is sent only later.
            Assert.Equal(2, sentWhenQueued);
            Assert.Equal(new[] { "First", "Blocking", "Behind" }, Sent);
        }

        [Fact]
        public void AbortOrQuitFromTheInstrumentWithNoRun()
        {
            _reader.SendFromPanel(new BaseResponse { RequestId = -1, CommandType = CommandType.Abort, IsCompleted = true, IsWarning = true, CompletionStatusCode = 3 });
            _reader.SendFromPanel(new BaseResponse { RequestId = -1, CommandType = CommandType.ExitToBCRHL7 });

            // A panel abort with no run yields a warning ExecutionError for code 3, then
            // AbortCompleted. An ExitToBCRHL7 reply yields QuitFromInstrument and another
            // AbortCompleted.
            Assert.Equal(new[] { "ExecutionError 3 True", "AbortCompleted", "QuitFromInstrument", "AbortCompleted" }, _events);
            Assert.False(_reader.TakingCommands);
        }

        [Fact]
        public void InstrumentQueries()
        {
            // GetBeamType pairs true with the instrument's beam type.
            Assert.Equal(Tuple.Create(true, _reader.Beam), _engine.GetBeamType());
            Assert.False(_engine.HasPauseExecution());
        }

        [Fact]
        public void RunnerRefusesRepliesThatFitNothingItExpects()
        {
            var runner = new ProtocolRunner(null);
            var nestedPause = new PauseStep { UserAction = true };
            // The runner is tested alone, with a user-action pause nested inside a kinetic loop.
            runner.InitializeExecution(new Session { Protocol = new Protocol { ProtocolSteps = { new KineticLoopStep(nestedPause) } } }, false);

            // The runner refuses three replies: an event reply with no content, a reply to request
            // id 4 that it never issued, and a user-action event naming the nested pause.
            Assert.False(runner.HandleReply(new BaseResponse { RequestId = -1 }));
            Assert.False(runner.HandleReply(new BaseResponse { RequestId = 4, CommandString = "UploadMethod" }));
            Assert.False(runner.HandleReply(new BaseResponse { RequestId = -1, IsUserActionEvent = true, PauseStepId = nestedPause.Id }));
        }

        /// <summary>
        /// Plates are named P1, P2 and so on with zero-based numbers. Because _reader replies
        /// synchronously, the run has already reached its first wait, or its end, when
        /// ExecuteSession returns.
        /// </summary>
        private Session Run(int plates, params Step[] steps)
        {
            var session = new Session { Protocol = new Protocol(), PlateLayout = new PlateLayout() };
            session.Protocol.ProtocolSteps.AddRange(steps);
            for (var number = 0; number < plates; number++)
            {
                session.PlateLayout.Plates.Add(new Plate { Name = "P" + (number + 1), PlateNumber = number });
            }

            Assert.True(_engine.ExecuteSession(session, false));
            return session;
        }

        private InstrumentCommand Ordinary(string name)
        {
            // Every ordinary command gets a fresh request id from the mapper and is marked
            // blocking.
            return (InstrumentCommand)_mapper.Map(new CommandInformation { RequestId = _mapper.GetNextRequestId(), CommandString = name, IsBlocking = true });
        }

        private void Execute(params IInstrumentCommand[] commands)
        {
            _engine.ExecuteCommands(new Queue<IInstrumentCommand>(commands));
        }
    }
}
