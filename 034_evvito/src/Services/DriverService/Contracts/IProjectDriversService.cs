/*
 * Project-level driver work for the controllers. A driver is added from a GTIN with optional
 * firmware and hardware versions, from an XML reference, from a model id or from XML text, and an
 * existing driver can be changed through the same three store lookups; each of these returns a
 * long. The remaining members read and update a driver's properties, features and permissions,
 * compare two property sets for multi-driver restrictions, read DdInfo from XML and check whether
 * it is supported, handle the driver count, and compute partially locked features and astro-dim
 * energy savings as text.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.PermissionService.Contracts;
using evvito.Services.ProductionFileService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.PropertyService;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.SwitchService.Contracts;
using evvito.Utils;

namespace evvito.Services.DriverService.Contracts;

/// <summary>The public surface of <see cref="ProjectDriversService"/> that its callers use.</summary>
public interface IProjectDriversService
{
    IEnumerable<DdInfo> GetDriversDDInfo(long projectId);
    DdInfo GetDriverDDInfo(long projectId, long driverId);
    /// <summary>
    /// Firmware and hardware versions default to empty strings, so a GTIN alone is enough to call
    /// this.
    /// </summary>
    long AddDriver(long projectId, string gtin, string fwVersion = "", string hwVersion = "");
    long AddDriverFromXmlRef(long projectId, string xmlRef);
    long AddDriverFromModelId(long projectId, string modelId);
    long AddDriverFromFile(long projectId, string xml);
    long ChangeDriver(long projectId, long driverId, string gtin, string fwVersion = "", string hwVersion = "");
    long ChangeDriverFromXmlRef(long projectId, long driverId, string xmlRef);
    long ChangeDriverFromModelId(long projectId, long driverId, string modelId);
    void DeleteDriver(long projectId, long driverId);
    IEnumerable<Property> GetProperties(long projectId, long driverId, long featureId);
    /// <summary>
    /// Two overloads: one takes API Property objects, the other NamedProperty objects.
    /// </summary>
    void UpdateProperties(long projectId, long driverId, IEnumerable<Property> properties);
    void UpdateProperties(long projectId, long driverId, IEnumerable<NamedProperty> properties);
    IEnumerable<Feature> GetFeatures(long projectId, long driverId);
    /// <summary>
    /// Unlike the other members, this returns an ActionResult, so it can carry an HTTP result as
    /// well as the permissions.
    /// </summary>
    ActionResult<IEnumerable<Permission>> GetPermissions(long projectId, long driverId);
    void CheckMultiDriverRestrictions(IEnumerable<InternalProperty> first, IEnumerable<InternalProperty> second);
    /// <summary>
    /// Takes the XML text itself rather than ids, unlike the overload above.
    /// </summary>
    DdInfo GetDriverDDInfo(string driverXml);
    bool CheckIfDriverIsSupported(DdInfo info);
    int GetDriverMultiplicity(long projectId, long driverId);
    void SetDriverMultiplicity(long projectId, long driverId, int driverCount);
    string GetPartialLockedFeatures(long projectId, long driverId);
    /// <summary>
    /// Needs a GeoLocation and a channel name and returns the result as a string.
    /// </summary>
    string CalcAstroDimEnergySavings(long projectId, long driverId, GeoLocation location, string channel);
}
