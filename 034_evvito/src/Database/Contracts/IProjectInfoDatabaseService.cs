/*
 * Each project belongs to an owner string and is listed per owner. AddProject and
 * CreateProjectFromExisting return the new ID that the other calls take. The PF option and geo
 * location getters return unsaved defaults when the project has no row.
 */
using evvito.Models;

namespace evvito.Database.Contracts;

/// <summary>Projects with their PF options and geo location in the database.</summary>
public interface IProjectInfoDatabaseService : IDatabaseServiceCommon
{
    long AddProject(string name, string orderCode, string customer, string description, string owner);
    long CreateProjectFromExisting(long id, string name);
    void UpdateProject(long id, string name, string orderCode, string customer, string description);
    void DeleteProject(long id);
    ProjectInfo GetProject(long id);
    IEnumerable<ProjectInfo> GetProjects(string owner);
    PfOptions GetProjectPfOptions(long projectId);
    void UpdateProjectPfOptions(long projectId, PfOptions options);
    GeoLocation GetProjectGeoLocation(long projectId);
    void SetOrUpdateProjectGeoLocation(long projectId, GeoLocation location);
}
