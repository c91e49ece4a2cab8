using System;

namespace Simulate
{
    /// <summary>
    /// Raised by failure simulation to emulate a real operation failing.
    /// </summary>
    internal class SimulatedFailureException : Exception
    {
        /// <summary>
        /// A separate type lets callers report a simulated failure as a real failure rather than a
        /// cancellation.
        /// </summary>
        public SimulatedFailureException()
            : base("The simulated action ended with failure.")
        {
        }

        public SimulatedFailureException(string message) : base(message)
        {
        }

        public SimulatedFailureException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
