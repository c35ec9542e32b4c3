/*
 * Exception recording a project id and a driver count, both as 64-bit values.
 */
using System;

namespace evvito.Services.DriverService
{
    public class TooManyDriversForProjectException : Exception
    {
        public long ProjectId { get; set; }

        public long DriverCount { get; set; }

        /// <summary>
        /// The base Exception gets no message, so Message is the default text.
        /// </summary>
        public TooManyDriversForProjectException(long projectId, long driverCount)
        {
            ProjectId = projectId;
            DriverCount = driverCount;
        }
    }
}
