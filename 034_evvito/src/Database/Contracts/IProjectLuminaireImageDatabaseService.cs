using evvito.Database.Contracts;
using evvito.Models;
using evvito.Database;

namespace evvito.Database.Contracts;

/// <summary>The public surface of <see cref="ProjectLuminaireImageDatabaseService"/> that its callers use.</summary>
public interface IProjectLuminaireImageDatabaseService : IDatabaseServiceCommon
{
    void SetLuminaireImage(long projectId, byte[] luminaireImage, string imageHash);
    (byte[]?, string?) GetLuminaireImage(long projectId);
    void DeleteLuminaireImageIfOrphan(long projectId);
}
