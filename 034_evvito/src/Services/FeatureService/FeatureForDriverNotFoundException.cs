/*
 * Defines an exception that only carries two ids, a project driver id and a feature id; the
 * constructor stores them and passes no message or inner exception to the base Exception, so
 * Message stays the default.
 */
using System;
using Microsoft.OpenApi.Extensions;
using evvito.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.FeatureService
{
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
