using System;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.AscentBase.Domain
{
    public static class Helpers
    {
        /// <summary>
        /// The factor, in nanometres per microstep, that turns the instrument's well points of a
        /// measurement step into nanometres.
        /// </summary>
        public static decimal GetPointDistance(Session session, Guid plateId, Guid stepId)
        {
            return ((MeasurementStep)session.GetProtocolStep(stepId)).PointDistance;
        }
    }
}
