using evvito.Models;

namespace evvito.Database.Contracts;

/// <summary>A driver's constants from its description.</summary>
public interface IConstantDatabaseService
{
    IEnumerable<Constant> GetConstants(long projectId, long driverId);
    void AddConstants(long projectId, long driverId, IEnumerable<Constant> constants);
}
