/*
 * Declares the owner-scoped module operations that ModulesController calls, each keyed by the
 * OemId string taken from the request's claims.
 */
using System;
using System.Collections.Generic;
using System.IO;

using LedModuleStoreRestClient.Models;

namespace LedModuleStoreApi.Services
{
    public interface ILedModuleRepositoryService
    {
        List<LedModuleInfo>? GetModules(string owner, bool includeNonPublished);
        /// <summary>
        /// ModulesController turns an ArgumentException from here into a 404, and one from create
        /// or update into a 400.
        /// </summary>
        LedModule GetModule(long id, string owner);
        Int64 CreateLedModule(LedModule value, string owner);
        Int64 UpdateLedModule(long id, LedModule value, string owner);
        void DeleteModule(long id, string owner);
        (Stream? stream, string fileName) ExportModule(long id, string owner);
        long ImportModule(string xml, string owner);
    }
}
