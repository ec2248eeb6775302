/*
 * Signals an inspection failure; the Grasshopper inspector rethrows it while swallowing other load
 * errors.
 */
using System;

namespace Yak.Inspectors
{
    [Serializable]
    public class InspectionException : Exception
    {
        public InspectionException(string message)
            : base(message)
        {
        }

        public InspectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
