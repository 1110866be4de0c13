using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A protocol to run on the plates of a layout.
    /// </summary>
    public class Session
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Protocol Protocol { get; set; }

        public PlateLayout PlateLayout { get; set; }

        /// <summary>
        /// The step of the protocol with that id, at any depth; null if there is none.
        /// </summary>
        public IProtocolStep GetProtocolStep(Guid id)
        {
            return Find(Protocol.ProtocolSteps, id);
        }

        private static Step Find(IEnumerable<Step> steps, Guid id)
        {
            foreach (var step in steps)
            {
                var found = step.Id == id ? step : Find(step.Steps, id);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public class Protocol
    {
        /// <summary>
        /// The top-level steps, in the order they run.
        /// </summary>
        public List<Step> ProtocolSteps { get; } = new List<Step>();
    }

    public class PlateLayout
    {
        public List<Plate> Plates { get; } = new List<Plate>();

        public Plate GetPlate(Guid id)
        {
            return Plates.SingleOrDefault(p => p.Id == id);
        }
    }

    public class Plate
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        /// <summary>
        /// The plate's place in the layout, counted from 0.
        /// </summary>
        public int PlateNumber { get; set; }
    }
}
