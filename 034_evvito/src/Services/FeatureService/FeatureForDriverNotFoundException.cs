using System;
using Microsoft.OpenApi.Extensions;
using evvito.ABSTRACT_TO_DELETE;
using evvito.Helpers.PropertyGridManager;
using evvito.Models;
using OfflineProgrammingPackage = evvito.Helpers.OfflineProgrammingPackage;
using TechnologyLedModuleOffPropertyValueResolver =
    evvito.Helpers.UnigramResolvers.TechnologyLedModuleOffPropertyValueResolver;
using evvito.Helpers;
using evvito.Helpers.Adb2cGraphAPIClient;
using evvito.Helpers.DeviceVersioning;
using evvito.Helpers.HexFileReader;
using evvito.Helpers.LogExplorer;
using evvito.Persistence;
using Microsoft.EntityFrameworkCore;
using evvito.Helpers.ProtectedFeatures;
using evvito.Helpers.RedundantBankHelpers;
using evvito.Helpers.UnigramHelpers;
using evvito.Helpers.UnigramOperations;
using evvito.Helpers.UnigramResolvers;
using evvito.Models.BusinessExceptionConverter;
using evvito.Models.SwaggerHelpers;
using evvito.ModelsMapper;
using evvito.Helpers.ByteOperator;
using evvito.Helpers.Cache;
using evvito.Helpers.Comparer;
using evvito.Helpers.EmergencyFilePersister;
using Newtonsoft.Json;
using evvito.Helpers.Logger;
using evvito.Helpers.TranslationDependencies;
using evvito.Helpers.TranslationManager;
using evvito.Helpers.TranslationManager.SuccessorTranslation;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.FeatureService
{
    /// <summary>
    /// Exception for a feature that cannot be found on a project driver. It carries both ids so the
    /// handler can report which pair was missing, and it sets no message of its own.
    /// </summary>
    public class FeatureForDriverNotFoundException : Exception
    {
        public long ProjectDriverId { get; set; }
        public long FeatureId { get; set; }
        public FeatureForDriverNotFoundException(long projectDriverId, long featureId)
        {
            ProjectDriverId = projectDriverId;
            FeatureId = featureId;
        }
    }
}
