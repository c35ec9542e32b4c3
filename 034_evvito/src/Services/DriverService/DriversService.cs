/*
 * Handles project-scoped driver operations on top of the driver database service. Each public
 * method first checks that the project exists, and also the driver where a driver id is given. A
 * failed check throws ProjectNotFoundException or ProjectDriverNotFoundException; otherwise the
 * read or write goes to the driver database service. DdInfo reads also get a serial number from
 * the project driver's SerialNumber constant, held in the constant database service.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.DriverService.Contracts;
using evvito.Services.ProjectService;

namespace evvito.Services.DriverService
{
    public class DriversService : IDriversService
    {
        private readonly IDriverDatabaseService _driverDatabaseService;
        private readonly IConstantDatabaseService _constantDatabaseService;
        private readonly ILogger _logger;

        public DriversService(IDriverDatabaseService driverDatabaseService, IConstantDatabaseService constantDatabaseService, ILogger<IDriversService> logger)
        {
            _driverDatabaseService = driverDatabaseService;
            _constantDatabaseService = constantDatabaseService;
            _logger = logger;
        }

        public IEnumerable<DdInfo> GetDriversDDInfo(long projectId)
        {
            CheckProjectExistence(projectId);

            var drivers = _driverDatabaseService.GetProjectDriversDDInfo(projectId).ToList();

            // Each driver costs one more constants lookup to fill in its serial number.
            drivers.ForEach(d =>
            {
                d.SerialNumber = GetDriverSerial(projectId, d.DriverId);
            });
            
            return drivers;
        }

        public DdInfo GetDriverDDInfo(long projectId, long driverId)
        {
            CheckProjectExistence(projectId);

            var ddInfo = _driverDatabaseService.GetProjectDriverDDInfo(projectId, driverId);

            if (ddInfo != null)
            {
                ddInfo.SerialNumber = GetDriverSerial(projectId, driverId);
            }

            // The serial is only looked up when a record exists; a null record throws
            // ProjectDriverNotFoundException, even though the project check passed.
            return ddInfo ?? throw new ProjectDriverNotFoundException(projectId, driverId);
        }

        /// <summary>
        /// A missing constant becomes "0" and any value shorter than two characters becomes empty,
        /// so "7" gives "" and "12" gives "12"; SingleOrDefault throws if more than one
        /// SerialNumber constant exists.
        /// </summary>
        private string GetDriverSerial(long projectId, long driverId)
        {
            var serial = _constantDatabaseService.GetConstants(projectId, driverId).SingleOrDefault(c => c.Name == "SerialNumber")?.Value ?? "0";

            if (serial.Length < 2)
            {
                serial = string.Empty;
            }

            return serial;
        }

        public long AddDriver(long projectId, DdInfo ddInfo, string xml)
        {
            // Only the project is checked here; the returned id comes straight from
            // AddDriverToProject.
            CheckProjectExistence(projectId);

            return _driverDatabaseService.AddDriverToProject(projectId, ddInfo, xml);
        }

        public void DeleteDriver(long projectId, long driverId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);

            _driverDatabaseService.DeleteDriver(projectId, driverId);
        }

        public int GetDriverMultiplicity(long projectId, long driverId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);

            return _driverDatabaseService.GetDriverMultiplicity(projectId, driverId);
        }

        public void SetDriverMultiplicity(long projectId, long driverId, int driverCount)
        {
            // driverCount is passed on with no range check in this method.
            CheckProjectAndDriverExistence(projectId, driverId);

            _driverDatabaseService.SetDriverMultiplicity(projectId, driverId, driverCount);
        }

        private void CheckProjectExistence(long projectId)
        {
            var exists = _driverDatabaseService.ProjectExists(projectId);

            if (!exists)
            {
                throw new ProjectNotFoundException(projectId);
            }
        }

        private void CheckProjectAndDriverExistence(long projectId, long driverId)
        {
            // Both flags come from one call; the project flag is tested first, so a missing
            // project is reported even when the driver is also missing.
            var (projectExists, driverExists) = _driverDatabaseService.ProjectAndDriverExists(projectId, driverId);

            if (!projectExists)
            {
                throw new ProjectNotFoundException(projectId);
            }

            if (!driverExists)
            {
                throw new ProjectDriverNotFoundException(projectId, driverId);
            }
        }
    }
}
