using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    public interface IProtocolStep
    {
        Guid Id { get; }

        StepType Type { get; }
    }

    /// <summary>
    /// A step of a protocol, with the steps it holds.
    /// </summary>
    public abstract class Step : IProtocolStep
    {
        protected Step(params Step[] steps)
        {
            Steps = steps;
            foreach (var step in steps)
            {
                step.Parent = this;
            }
        }

        public Guid Id { get; set; } = Guid.NewGuid();

        public abstract StepType Type { get; }

        /// <summary>
        /// The step that holds this one; null for a top-level step.
        /// </summary>
        public Step Parent { get; private set; }

        public IEnumerable<Step> Steps { get; }
    }

    public static class StepExtensionMethods
    {
        /// <summary>
        /// The nearest step of that type above the step, or the step itself when includeSelf is
        /// set and it is of that type; null if there is none.
        /// </summary>
        public static Step GetAncestor(this Step step, StepType type, bool includeSelf)
        {
            var current = includeSelf ? step : step.Parent;
            while (current != null && current.Type != type)
            {
                current = current.Parent;
            }

            return current;
        }
    }
}
