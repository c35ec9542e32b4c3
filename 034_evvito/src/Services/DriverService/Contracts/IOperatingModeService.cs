/*
 * Operating modes of a project driver, addressed by project and driver id: adding a set, listing
 * them, reading the current one, setting it by mode id and listing the current mode's feature
 * names. Two members work on data already in memory instead: one picks a mode from a list by
 * switches keyed by string, the other applies a mode together with those switches and a property
 * that may be null.
 */
using Microsoft.AspNetCore.Routing.Matching;
using Microsoft.Extensions.Logging;
using Npgsql.Internal.Postgres;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.SwitchService.Contracts;

namespace evvito.Services.DriverService.Contracts;

/// <summary>The public surface of <see cref="OperatingModeService"/> that its callers use.</summary>
public interface IOperatingModeService
{
    void AddDriverOperatingModes(long projectId, long driverId, IEnumerable<OperatingMode> operatingModes);
    IEnumerable<OperatingMode> GetOperatingModes(long projectId, long driverId);
    OperatingMode GetCurrentOperatingMode(long projectId, long driverId);
    void SetOperatingMode(long projectId, long driverId, long opModeId);
    IEnumerable<string> GetCurrentOperatingModeFeatures(long projectId, long driverId);
    OperatingMode FindTheMatchingOperatingMode(List<OperatingMode> availableOperatingModes, Dictionary<string, Switch> switches);
    void SetOperatingModeImpl(OperatingMode opMode, Dictionary<string, Switch> switches, InternalProperty? td_mo);
}
