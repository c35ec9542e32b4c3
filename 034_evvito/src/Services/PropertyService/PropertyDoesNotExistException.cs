/*
 * Exception that carries the driver-info id and the property id of a lookup that found no
 * property, without passing a message to its base.
 */
namespace evvito.Services.PropertyService;

public class PropertyDoesNotExistException : System.Exception
{
    public long ProjectDriverInfoId { get; set; }
    public long PropertyId { get; set; }

    public PropertyDoesNotExistException(long projectDriverInfoId, long propertyId)
    {
        ProjectDriverInfoId = projectDriverInfoId;
        PropertyId = propertyId;
    }
}
