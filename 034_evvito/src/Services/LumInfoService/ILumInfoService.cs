/*
 * Defines three exceptions for lum info lookups. Each one holds the project and driver ids, plus
 * either a property id or a LumInfoType. None of the constructors passes a message to the base
 * Exception, so the details can only be read from the properties.
 */
namespace evvito.Services.LumInfoService
{
    public class NoLumInfoForThisDriver : Exception
    {
        public long ProjectId { get; set; }
        public long DriverId { get; set; }

        public NoLumInfoForThisDriver(long projectId, long driverId)
        {
            ProjectId = projectId;
            DriverId = driverId;
        }
    }

    public class LumInfoPropertyDoesNotExistException : Exception
    {
        public long ProjectId { get; set; }
        public long DriverId { get; set; }
        public long PropertyId { get; set; }

        public LumInfoPropertyDoesNotExistException(long projectId, long driverId, long propertyId)
        {
            ProjectId = projectId;
            DriverId = driverId;
            PropertyId = propertyId;
        }
    }

    public class UnsupportedLumInfoTypeForDriver : Exception
    {
        public long ProjectId { get; set; }

        public long DriverId { get; set; }

        public Contracts.LumInfoType Type { get; set; }

        public UnsupportedLumInfoTypeForDriver(long projectId, long driverId, Contracts.LumInfoType type)
        {
            ProjectId = projectId;
            DriverId = driverId;
            Type = type;
        }

    }
}
