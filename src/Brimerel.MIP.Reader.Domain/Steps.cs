using System;

using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.Domain
{
    public class PauseStep : Step
    {
        public override StepType Type => StepType.Pause;

        /// <summary>
        /// Set when the run waits for the user; otherwise the pause lasts PauseTime.
        /// </summary>
        public bool? UserAction { get; set; }

        public string Message { get; set; }

        public TimeSpan PauseTime { get; set; }
    }

    /// <summary>
    /// Repeats the steps it holds LoopCount times.
    /// </summary>
    public class KineticLoopStep : Step
    {
        public KineticLoopStep(params Step[] steps)
            : base(steps)
        {
        }

        public override StepType Type => StepType.KineticLoop;

        public int LoopCount { get; set; }
    }

    public class MeasurementStep : Step
    {
        public override StepType Type => StepType.Measurement;

        /// <summary>
        /// Nanometres per microstep between the points measured in a well.
        /// </summary>
        public decimal PointDistance { get; set; }
    }
}
