using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The instrument's report that a step of the running protocol started, ended or finished an
    /// iteration.
    /// </summary>
    public class StepEvent
    {
        public enum StepEventType
        {
            Started,
            IterationReady,
            Ended
        }

        public Guid StepId { get; set; }

        public StepEventType Type { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// With IterationReady, the iteration just finished, counted from 1.
        /// </summary>
        public string EventValue { get; set; }
    }
}
