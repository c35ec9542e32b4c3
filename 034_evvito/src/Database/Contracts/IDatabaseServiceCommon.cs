using System.Linq;
using evvito.Database.Contracts;
using evvito.Database;

namespace evvito.Database.Contracts;

/// <summary>The public surface of <see cref="DatabaseServiceCommon"/> that its callers use.</summary>
public interface IDatabaseServiceCommon
{
    (bool, bool) ProjectAndDriverExists(long projectId, long driverId);
    bool ProjectExists(long projectId);
}
