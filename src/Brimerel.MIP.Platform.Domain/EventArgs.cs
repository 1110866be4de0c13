/*
 * Carry the details of the runner's abort, error and loop-iteration events; the base engine
 * forwards each one to its own listeners unchanged, so hosts receive the same instances the runner
 * raised.
 */
using System;

namespace Brimerel.MIP.Platform.Domain
{
    public class SessionAbortedEventArgs : EventArgs
    {
        public DateTime Time { get; set; }

        public IResponse Reponse { get; set; }
    }

    public class ExecutionErrorEventArgs : EventArgs
    {
        public IResponse Response { get; set; }

        public DateTime Time { get; set; }

        public string ErrorMessage { get; set; }

        public bool IsOnlyWarning { get; set; }
    }

    public class StepIterationChangedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }

        public Guid KineticLoopStepId { get; set; }

        /// <summary>
        /// The iteration just finished, counted from 0.
        /// </summary>
        public int Iteration { get; set; }

        public int KineticLoopCount { get; set; }
    }
}
