using System;

namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Class handling OTA completed events
    /// </summary>
    public class OtaCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Failure
        /// </summary>
        public OtaFailure Failure { get; private set; }

        /// <summary>
        /// Update was successful if <see cref="OtaFailure"/> is <see cref="OtaFailure.None"/>,
        /// false otherwise.
        /// </summary>
        public bool Success => Failure == OtaFailure.None;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="failure"></param>
        public OtaCompletedEventArgs(OtaFailure failure)
        {
            // A failure of OtaFailure.None makes this equivalent to the parameterless constructor,
            // so Success is true.
            Failure = failure;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public OtaCompletedEventArgs()
        {
            // Success is derived from Failure, so this instance always reports success.
            Failure = OtaFailure.None;
        }
    }
}
