using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.ProjectService.Contracts;
using evvito.Services.ProjectService;

namespace evvito.Services.ProjectService.Contracts;

/// <summary>The public surface of <see cref="ProjectInfoService"/> that its callers use.</summary>
public interface IProjectInfoService
{
    long CreateProject(string name, string orderCode, string customer, string description, string owner);
    long CreateProjectFromExisting(long id, string name);
    void UpdateProject(long id, string name, string orderCode, string customer, string description);
    void DeleteProject(long id);
    ProjectInfo GetProject(long id);
    IEnumerable<ProjectInfo> GetProjects(string owner);
    PfOptions GetPfOptions(long projectId);
    void UpdatePfOptions(long projectId, PfOptions options);
    GeoLocation GetLocation(long projectId);
    void SetLocation(long projectId, GeoLocation location);
    void SetLuminaireImage(long projectId, Stream lumImage);
    (Stream lumImage, string fileName) GetLuminaireImage(long projectId);
}
