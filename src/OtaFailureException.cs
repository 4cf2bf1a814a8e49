using System;

namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Exception that is thrown by the OTA class in case of a failure.
    /// </summary>
    public class OtaFailureException : Exception
    {
        /// <summary>
        /// Reason for failure.
        /// </summary>
        public OtaFailure Failure { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="failure"></param>
        /// <param name="innerException"></param>
        public OtaFailureException(OtaFailure failure, Exception innerException)
            : base(string.Format("OTA update failed with failure '{0}'", failure), innerException)
        {
            // Message and inner exception both carry the failure; Update takes the failure from
            // this property.
            Failure = failure;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="failure"></param>
        public OtaFailureException(OtaFailure failure)
            : base(string.Format("DFU update failed with failure '{0}'", failure))
        {
            // Message reads "DFU" here but "OTA" in the other constructor; callers should read
            // Failure, not the message.
            Failure = failure;
        }
    }
}
