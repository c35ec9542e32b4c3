/*
 * Stores and reads switch entities through the EF Core context, each scoped to one project and
 * driver. Adding and updating both stamp the given ids on every kept switch before saving, and
 * reads filter on the same pair.
 */
using System.Collections.Generic;
using System.Linq;
using evvito.Database;
using evvito.Models;
using evvito.Services.SwitchService.Contracts;

namespace evvito.Services.SwitchService;

public class SwitchService : ISwitchService
{
    private EvviToContext _context;

    public SwitchService(EvviToContext context)
    {
        _context = context;
    }

    public void AddSwitches(long projectId, long driverId, IEnumerable<Switch> switches)
    {
        foreach (Switch sw in switches)
        {
            sw.ProjectId = projectId;
            sw.DriverId = driverId;
        }

        _context.Switches.AddRange(switches);
        _context.SaveChanges();
    }

    /// <summary>
    /// The query is deferred, so it runs against the context only when enumerated.
    /// </summary>
    public IEnumerable<Switch> GetSwitches(long projectId, long driverId)
        => _context.Switches.Where(sw => sw.ProjectId == projectId && sw.DriverId == driverId);

    public void SetSwitches(long projectId, long driverId, IEnumerable<Switch> switches)
    {
        List<Switch> owned = new List<Switch>();

        foreach (Switch sw in switches)
        {
            var stored = _context.Entry(sw).GetDatabaseValues();
            // A switch whose stored row belongs to another project or driver is skipped, so it is
            // neither restamped nor updated; one with no stored row is kept.
            if (stored != null
                && (!Equals(stored[nameof(Switch.ProjectId)], projectId)
                    || !Equals(stored[nameof(Switch.DriverId)], driverId)))
            {
                continue;
            }

            sw.ProjectId = projectId;
            sw.DriverId = driverId;
            owned.Add(sw);
        }

        _context.Switches.UpdateRange(owned);
        _context.SaveChanges();
    }
}
