// Does the platform's part and no more: builds a small session, joins the engine to the reader's
// stand-in, prints what the engine reports and answers each package that needs the user.
using System;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Reader.AscentBase.ExecutionEngine;
using Brimerel.MIP.Reader.Domain;
using Stubs;

using Engine = Brimerel.MIP.Reader.AscentBase.ExecutionEngine.ExecutionEngine;

var protocol = new Protocol();
// UserAction is left null, so this pause lasts its PauseTime of 30 seconds instead of waiting for
// the user.
protocol.ProtocolSteps.Add(new PauseStep { Message = "Incubating", PauseTime = TimeSpan.FromSeconds(30) });
// The step constructor makes the loop the measurement step's Parent, and PointDistance is the
// factor in nanometres per microstep for well points, so a point of 2 microsteps becomes 51 nm.
protocol.ProtocolSteps.Add(new KineticLoopStep(new MeasurementStep { PointDistance = 25.5m }) { LoopCount = 2 });
// This pause sets UserAction, so the run waits here until the user's answer is handed back.
protocol.ProtocolSteps.Add(new PauseStep { Message = "Add the reagent", UserAction = true });
var session = new Session { Protocol = protocol, PlateLayout = new PlateLayout() };
// PlateNumber counts from 0, so Plate B is the second plate of the layout.
session.PlateLayout.Plates.Add(new Plate { Name = "Plate A", PlateNumber = 0 });
session.PlateLayout.Plates.Add(new Plate { Name = "Plate B", PlateNumber = 1 });

var reader = new ReaderStandIn();
var engine = new Engine(reader, new CommandMapper(), reader, new PrintingResultProcessor(), new ProtocolRunner(null), null, null);
engine.SessionStarted += (sender, time) => Console.WriteLine("SessionStarted");
engine.StepStarted += (sender, e) => Console.WriteLine($"StepStarted {e.Step.Type}");
engine.StepEnded += (sender, e) => Console.WriteLine($"StepEnded {e.Step.Type}");
// Iteration counts from 0, so the first finished pass prints as 0.
engine.CurrentLoopIteration += (sender, e) => Console.WriteLine($"CurrentLoopIteration {e.Iteration} of {e.KineticLoopCount}");
engine.ExecutionError += (sender, e) => Console.WriteLine($"ExecutionError {e.ErrorMessage}");
engine.SessionAborted += (sender, e) => Console.WriteLine($"SessionAborted {e.Reponse?.RunLogData?.Type}");
engine.SessionExecuted += (sender, e) => Console.WriteLine("SessionExecuted");
engine.UserActionRequested += (sender, package) =>
{
    Console.WriteLine($"User action: \"{package.Message}\" TimeExpired={package.TimeExpired} PauseTime={package.PauseTime} UserAction={package.UserAction}");
    // Only packages that wait for the user are answered; timed pauses are just printed.
    if (package.UserAction)
    {
        engine.HandleUserAction(package);
    }
};

engine.ExecuteSession(session, false);

/// <summary>
/// Prints each result the engine hands on.
/// </summary>
internal class PrintingResultProcessor : IResultProcessor
{
    /// <summary>
    /// The base engine calls this only for replies with HasData, passing the session it persists
    /// results for.
    /// </summary>
    public void ProcessResult(Session session, IResponse result)
    {
        var data = result.MeasurementData;
        Console.WriteLine($"Result X={data.WellPointX} nm Y={data.WellPointY} nm value={data.Value}");
    }
}
