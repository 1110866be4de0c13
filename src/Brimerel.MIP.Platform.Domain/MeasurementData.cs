using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// One measured value and the point of the well it was measured at.
    /// </summary>
    public class MeasurementData
    {
        public Guid PlateId { get; set; }

        public Guid StepID { get; set; }

        /// <summary>
        /// In microsteps as the instrument sends it; in nanometres once the runner has scaled it.
        /// </summary>
        public int WellPointX { get; set; }

        /// <summary>
        /// In microsteps as the instrument sends it; in nanometres once the runner has scaled it.
        /// </summary>
        public int WellPointY { get; set; }

        public decimal Value { get; set; }
    }
}
