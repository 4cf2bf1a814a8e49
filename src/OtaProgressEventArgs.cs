using System;

namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Event Handler for OTA progress.
    /// </summary>
    public class OtaProgressEventArgs : EventArgs
    {
        /// <summary>
        /// OTA status
        /// </summary>
        public OtaStatus Status { get; private set; }

        /// <summary>
        /// Gateway to firmware size
        /// </summary>
        public int Total { get; private set; }

        /// <summary>
        /// Gateway to transmission index
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Byter per second
        /// </summary>
        public int Throughput { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="status"></param>
        public OtaProgressEventArgs(OtaStatus status) 
        {
            // Throughput is left at 0 for status-only events.
            Status = status;
            Index = 0;
            Total = 0;            
        }        

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="status"></param>
        /// <param name="index"></param>
        /// <param name="total"></param>
        /// <param name="throughput"></param>
        public OtaProgressEventArgs(OtaStatus status, int index, int total, int throughput) 
        {
            // Index is the count of bytes sent so far and Total the firmware length, so Index /
            // Total gives the fraction done. Example: 48800 of 97600 is half.
            Status = status;
            Index = index;
            Total = total;
            Throughput = throughput;
        }
    }
}
