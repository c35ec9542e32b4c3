/*
 * Creates, copies, edits and deletes projects along with their PfOptions and GeoLocation rows.
 * CreateProjectFromExisting reuses AddProject and the two upsert methods, then copies each driver
 * and its dependent rows through CopyDriver. Source rows are read with AsNoTracking, so resetting
 * their Id to 0 and adding them inserts new rows instead of changing the originals. The options
 * and location getters return unsaved defaults when no row exists.
 */
using Microsoft.EntityFrameworkCore;
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database;

/// <summary>
/// Projects in the database. A project always has its PfOptions row (defaults on creation);
/// a copy takes the project's drivers with all their data.
/// </summary>
public class ProjectInfoDatabaseService : DatabaseServiceCommon, IProjectInfoDatabaseService
{
    private readonly EvviToContext _context;

    public ProjectInfoDatabaseService(EvviToContext context) : base(context)
    {
        _context = context;
    }

    /// <summary>
    /// Two saves are needed. The project has to get its generated ID before the PfOptions row can
    /// reference it.
    /// </summary>
    public long AddProject(string name, string orderCode, string customer, string description, string owner)
    {
        var project = new ProjectInfo
        {
            Name = name,
            OrderCode = orderCode,
            Customer = customer,
            Description = description,
            Owner = owner,
            CreationDate = _context.GetCurrentDateTime(),
        };
        _context.ProjectInfo.Add(project);
        _context.SaveChanges();
        _context.PfOptions.Add(new PfOptions { ProjectId = project.Id });
        _context.SaveChanges();
        return project.Id;
    }

    public long CreateProjectFromExisting(long id, string name)
    {
        // Single throws when no project has this ID.
        var source = _context.ProjectInfo.AsNoTracking().Single(x => x.Id == id);
        var newId = AddProject(name, source.OrderCode, source.Customer, source.Description, source.Owner);
        // The new project is loaded tracked so that the LuminaireImageHash set here is written by
        // the SaveChanges below. Only the hash is copied; no image bytes are copied here.
        var project = _context.ProjectInfo.Single(x => x.Id == newId);
        project.LuminaireImageHash = source.LuminaireImageHash;

        // The upserts copy only the listed fields into the new project's own rows, so the
        // untracked source rows stay as they are.
        var options = _context.PfOptions.AsNoTracking().SingleOrDefault(x => x.ProjectId == id);
        if (options != null)
        {
            UpdateProjectPfOptions(newId, options);
        }
        var location = _context.GeoLocation.AsNoTracking().SingleOrDefault(x => x.ProjectId == id);
        if (location != null)
        {
            SetOrUpdateProjectGeoLocation(newId, location);
        }
        _context.SaveChanges();

        // ToList ends the query before CopyDriver adds and saves rows. Ordering by ID keeps the
        // copies in the same relative order as the source drivers.
        foreach (var driver in _context.ProjectDriverInfo.AsNoTracking().Where(x => x.ProjectId == id).OrderBy(x => x.Id).ToList())
        {
            CopyDriver(driver, newId);
        }
        return newId;
    }

    private void CopyDriver(ProjectDriverInfo driver, long newProjectId)
    {
        // The old IDs are kept because the queries for child rows below still need them after the
        // driver is overwritten.
        var oldDriverId = driver.Id;
        var oldProjectId = driver.ProjectId;
        // Because the entity is untracked, setting Id to 0 and adding it makes EF insert a new row
        // with a generated key rather than move the source row.
        driver.Id = 0;
        driver.ProjectId = newProjectId;
        _context.ProjectDriverInfo.Add(driver);
        // Saved at once so that newDriverId is known before the child rows are stamped with it.
        _context.SaveChanges();
        var newDriverId = driver.Id;

        // DDInfo rows are matched by driver ID alone, then stamped with the new driver and
        // project.
        foreach (var ddInfo in _context.DDInfo.AsNoTracking().Where(x => x.DriverId == oldDriverId))
        {
            ddInfo.DriverId = newDriverId;
            ddInfo.ProjectId = newProjectId;
            _context.DDInfo.Add(ddInfo);
        }
        // The Include calls load the value rows, and the enum's element list, so they are copied
        // along with each property.
        var properties = _context.InternalProperty.AsNoTracking()
            .Include(x => x.ScaleValue)
            .Include(x => x.EnumValue).ThenInclude(x => x.Values)
            .Include(x => x.HexBytesValue)
            .Include(x => x.TimeStampValue)
            .Where(x => x.ProjectId == oldProjectId && x.DriverId == oldDriverId)
            .ToList();
        foreach (var property in properties)
        {
            property.Id = 0;
            property.ProjectId = newProjectId;
            property.DriverId = newDriverId;
            // Each child's PropertyId and each enum element's EnumPropertyValueId are set to 0, so
            // their keys are filled from the new property when the graph is inserted.
            if (property.ScaleValue != null) property.ScaleValue.PropertyId = 0;
            if (property.HexBytesValue != null) property.HexBytesValue.PropertyId = 0;
            if (property.TimeStampValue != null) property.TimeStampValue.PropertyId = 0;
            if (property.EnumValue != null)
            {
                property.EnumValue.PropertyId = 0;
                foreach (var element in property.EnumValue.Values)
                    element.EnumPropertyValueId = 0;
            }
            _context.InternalProperty.Add(property);
        }
        // Features, operating modes, switches, constants and permissions follow the same pattern.
        // Each is matched by driver ID alone, reset to Id 0, stamped with the new project and
        // driver IDs, and added.
        foreach (var feature in _context.Feature.AsNoTracking().Where(x => x.DriverId == oldDriverId))
        {
            feature.Id = 0;
            feature.ProjectId = newProjectId;
            feature.DriverId = newDriverId;
            _context.Feature.Add(feature);
        }
        foreach (var mode in _context.OperatingModes.AsNoTracking().Where(x => x.DriverId == oldDriverId))
        {
            mode.Id = 0;
            mode.ProjectId = newProjectId;
            mode.DriverId = newDriverId;
            _context.OperatingModes.Add(mode);
        }
        foreach (var sw in _context.Switches.AsNoTracking().Where(x => x.DriverId == oldDriverId))
        {
            sw.Id = 0;
            sw.ProjectId = newProjectId;
            sw.DriverId = newDriverId;
            _context.Switches.Add(sw);
        }
        foreach (var constant in _context.Constant.AsNoTracking().Where(x => x.DriverId == oldDriverId))
        {
            constant.Id = 0;
            constant.ProjectId = newProjectId;
            constant.DriverId = newDriverId;
            _context.Constant.Add(constant);
        }
        foreach (var permission in _context.Permissions.AsNoTracking().Where(x => x.DriverId == oldDriverId))
        {
            permission.Id = 0;
            permission.ProjectId = newProjectId;
            permission.DriverId = newDriverId;
            _context.Permissions.Add(permission);
        }
        // One save inserts every child row of this driver.
        _context.SaveChanges();
    }

    public void UpdateProject(long id, string name, string orderCode, string customer, string description)
    {
        // Single throws when the ID is unknown. The owner and creation date are left unchanged.
        var project = _context.ProjectInfo.Single(x => x.Id == id);
        project.Name = name;
        project.OrderCode = orderCode;
        project.Customer = customer;
        project.Description = description;
        _context.SaveChanges();
    }

    public void DeleteProject(long id)
    {
        // Single throws when the ID is unknown.
        _context.ProjectInfo.Remove(_context.ProjectInfo.Single(x => x.Id == id));
        _context.SaveChanges();
    }

    public ProjectInfo GetProject(long id)
    {
        return _context.ProjectInfo.Single(x => x.Id == id);
    }

    public IEnumerable<ProjectInfo> GetProjects(string owner)
    {
        // Unlike the other lists here, this returns the query itself, so it runs only when the
        // caller enumerates it.
        return _context.ProjectInfo.Where(x => x.Owner == owner).OrderBy(x => x.Id);
    }

    public PfOptions GetProjectPfOptions(long projectId)
    {
        // The default object is not added to the context, so reading creates no row.
        return _context.PfOptions.SingleOrDefault(x => x.ProjectId == projectId) ?? new PfOptions { ProjectId = projectId };
    }

    public void UpdateProjectPfOptions(long projectId, PfOptions options)
    {
        // Works as an upsert. ProjectId is never taken from options, which is why the copy can
        // pass in another project's options.
        var existing = _context.PfOptions.SingleOrDefault(x => x.ProjectId == projectId);
        if (existing == null)
        {
            existing = new PfOptions { ProjectId = projectId };
            _context.PfOptions.Add(existing);
        }
        existing.SingleProgramming = options.SingleProgramming;
        existing.ProgramAs = options.ProgramAs;
        existing.IsProtected = options.IsProtected;
        existing.Verify = options.Verify;
        existing.LockSetup = options.LockSetup;
        existing.ReworkKey = options.ReworkKey;
        existing.DisableFamilyProgramming = options.DisableFamilyProgramming;
        existing.SingleProgrammingUxEnabled = options.SingleProgrammingUxEnabled;
        _context.SaveChanges();
    }

    public GeoLocation GetProjectGeoLocation(long projectId)
    {
        return _context.GeoLocation.SingleOrDefault(x => x.ProjectId == projectId) ?? new GeoLocation { ProjectId = projectId };
    }

    public void SetOrUpdateProjectGeoLocation(long projectId, GeoLocation location)
    {
        // Works as an upsert. Only Latitude, Longitude and TimeZone are taken from location, never
        // its ProjectId.
        var existing = _context.GeoLocation.SingleOrDefault(x => x.ProjectId == projectId);
        if (existing == null)
        {
            existing = new GeoLocation { ProjectId = projectId };
            _context.GeoLocation.Add(existing);
        }
        existing.Latitude = location.Latitude;
        existing.Longitude = location.Longitude;
        existing.TimeZone = location.TimeZone;
        _context.SaveChanges();
    }
}
