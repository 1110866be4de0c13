// Stand-in for the reader, a device that this machine lacks. It answers each command at once,
// from inside the send, as the instrument does, and runs an uploaded protocol by sending the
// events and measurement replies the instrument would, without moving or measuring anything.
using System;
using System.Collections.Generic;
using System.Linq;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;

namespace Stubs
{
    public class ReaderStandIn : IInstrument, ICommandExecutor
    {
        /// <summary>
        /// The points measured in a well, in microsteps; 0,0 is the shake point.
        /// </summary>
        private static readonly (int X, int Y)[] WellPoints = { (0, 0), (101, 303), (303, 101) };

        private Session _session;

        /// <summary>
        /// The run in progress: it yields the replies to send, and null where it waits for
        /// DoContinue.
        /// </summary>
        private IEnumerator<BaseResponse> _run;

        public event EventHandler<IResponse> ReplyReceived;

        public BeamType Beam => BeamType.Dual;

        public string SerialNumber => "STAND-IN-1";

        public bool TakingCommands { get; set; } = true;

        /// <summary>
        /// Every command received, in order.
        /// </summary>
        public List<ICommandInformation> Sent { get; } = new List<ICommandInformation>();

        /// <summary>
        /// Nonzero: the runs that follow end with this warning code.
        /// </summary>
        public int WarningCode { get; set; }

        public void WriteToLog(string direction, string message, string serialNumber)
        {
            Console.WriteLine($"[{serialNumber}] {direction} {message}");
        }

        /// <summary>
        /// Sends a reply of the instrument's own, as its panel does.
        /// </summary>
        public void SendFromPanel(IResponse reply)
        {
            ReplyReceived?.Invoke(this, reply);
        }

        public void Send(IInstrumentCommand instrumentCommand)
        {
            var command = instrumentCommand.Command;
            Sent.Add(command);
            switch (command.CommandType)
            {
                case CommandType.UploadMethod:
                    _session = (Session)command.Arguments[0];
                    SendFromPanel(Answer(command, false));
                    SendFromPanel(Answer(command, true));
                    break;
                case CommandType.ExecuteMethod:
                    SendFromPanel(Answer(command, false));
                    _run = Run(command);
                    Continue();
                    break;
                case CommandType.DoContinue:
                    SendFromPanel(Answer(command, false));
                    SendFromPanel(Answer(command, true));
                    Continue();
                    break;
                case CommandType.Abort:
                    SendFromPanel(Answer(command, false));
                    _run = null;
                    SendFromPanel(Answer(command, true));
                    break;
                default:
                    SendFromPanel(Answer(command, true));
                    break;
            }
        }

        /// <summary>
        /// Sends the run's replies up to its next wait. A DoContinue answered from inside a send
        /// takes the wait that follows the event it answers, so the run goes on here.
        /// </summary>
        private void Continue()
        {
            while (_run != null && _run.MoveNext() && _run.Current != null)
            {
                SendFromPanel(_run.Current);
            }
        }

        private IEnumerator<BaseResponse> Run(ICommandInformation execute)
        {
            var plates = _session.PlateLayout.Plates;
            foreach (var plate in plates)
            {
                if (plate != plates[0])
                {
                    yield return new BaseResponse { RequestId = -1, IsPlateChangeEvent = true, PlateId = plate.Id, TimeStamp = DateTime.UtcNow };
                    yield return null;
                }

                foreach (var reply in _session.Protocol.ProtocolSteps.SelectMany(step => RunStep(step, plate)))
                {
                    yield return reply;
                }
            }

            var end = Answer(execute, true);
            if (WarningCode != 0)
            {
                end.IsWarning = true;
                end.CompletionStatusCode = WarningCode;
                end.RunLogData = new RunLogData { Severity = Severity.Warning, Time = end.TimeStamp, Message = $"Warning {WarningCode}" };
            }

            yield return end;
        }

        private IEnumerable<BaseResponse> RunStep(Step step, Plate plate)
        {
            yield return Event(step, StepEvent.StepEventType.Started, null);
            switch (step)
            {
                case PauseStep pause when pause.UserAction == true:
                    yield return new BaseResponse { RequestId = -1, IsUserActionEvent = true, PauseStepId = step.Id, TimeStamp = DateTime.UtcNow };
                    yield return null;
                    break;
                case KineticLoopStep loop:
                    for (var iteration = 1; iteration <= loop.LoopCount; iteration++)
                    {
                        foreach (var reply in loop.Steps.SelectMany(child => RunStep(child, plate)))
                        {
                            yield return reply;
                        }

                        yield return Event(step, StepEvent.StepEventType.IterationReady, iteration.ToString());
                    }

                    break;
                case MeasurementStep:
                    foreach (var (x, y) in WellPoints)
                    {
                        var data = new MeasurementData { PlateId = plate.Id, StepID = step.Id, WellPointX = x, WellPointY = y, Value = (x + 2 * y) / 1000m };
                        yield return new BaseResponse { RequestId = -1, HasData = true, MeasurementData = data, TimeStamp = DateTime.UtcNow };
                    }

                    break;
            }

            yield return Event(step, StepEvent.StepEventType.Ended, null);
        }

        private static BaseResponse Answer(ICommandInformation command, bool completed)
        {
            return new BaseResponse
            {
                RequestId = command.RequestId,
                CommandString = command.CommandString,
                CommandType = command.CommandType,
                IsExecuting = !completed,
                IsCompleted = completed,
                TimeStamp = DateTime.UtcNow
            };
        }

        private static BaseResponse Event(Step step, StepEvent.StepEventType type, string value)
        {
            var time = DateTime.UtcNow;
            return new BaseResponse { RequestId = -1, TimeStamp = time, StepEv = new StepEvent { StepId = step.Id, Type = type, TimeStamp = time, EventValue = value } };
        }
    }
}
