/*
 * Exception that holds the project id and driver id when DriversService finds no such driver in
 * that project; it sets no base message.
 */
using System;

namespace evvito.Services.DriverService
{
    public class ProjectDriverNotFoundException : Exception
    {
        public long ProjectId { get; set; }
        public long DriverId { get; set; }

        public ProjectDriverNotFoundException(long projectId, long driverId)
        {
            ProjectId = projectId;
            DriverId = driverId;
        }
    }
}
