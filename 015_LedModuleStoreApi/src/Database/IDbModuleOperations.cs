using System;
using System.Collections.Generic;
using System.Linq;

using LedModuleStoreRestClient.Models;

using Microsoft.EntityFrameworkCore;



namespace LedModuleStoreApi.Database
{
    /// <summary>
    /// Defines an interface for creating and removing LED modules as we need to mock that
    /// in some places.
    /// </summary>
    public interface IDbModuleOperations
    {
        /// <summary>
        /// Gets an LED module matching the given Id from the data base.
        /// </summary>
        /// <param name="id">The Id of the LED module to retrieve.</param>
        /// <param name="owner">The registered owner (OemId) making the request.</param>
        /// <returns></returns>
        DbEntity GetEntity(long id, string owner);

        /// <summary>
        /// Gets an LED module matching the given hash and old Id from the data base.
        /// </summary>
        /// <param name="oldId">The old Id of the LED module to retrieve.</param>
        /// <param name="hash">The hash of the original module XML.</param>
        /// /// <param name="owner">The registered owner (OemId) making the request.</param>
        /// <returns></returns>
        DbEntity GetImportEntity(long oldId, int hash, string owner);

        /// <summary>
        /// Returns the list of LED module information data sets from the data base.
        /// </summary>
        /// <param name="owner">The registered owner (OemId) making the request.</param>
        /// <param name="includeNonPublished">If true also returns unpublished LED modules.</param>
        /// <returns>The list of LED module information data sets.</returns>
        IEnumerable<LedModule> GetModules(string owner, bool includeNonPublished);

        /// <summary>
        /// Creates a new LED module in the data base and returns the Id of it.
        /// </summary>
        /// <param name="module">The LED module to add.</param>
        /// <param name="owner">The registered owner (OemId) making the request.</param>
        /// <returns></returns>
        Int64 Create(LedModule module, string owner);

        /// <summary>
        /// Updates an existing LED module in the data base.
        /// </summary>
        /// <param name="module">The new LED module to update.</param>
        /// <param name="owner">The registered owner (OemId) making the request.</param>
        void Update(LedModule module, string owner);

        /// <summary>
        /// Deletes an LED module matching the given Id from the data base.
        /// </summary>
        /// <param name="id">The Id of the LED module to remove.</param>
        /// <param name="owner">The registered owner (OemId) making the request.</param>
        /// <returns></returns>
        void Delete(long id, string owner);

        /// <summary>
        /// Generates a LED module resource xml-file for the given LED module.
        /// </summary>
        /// <param name="module">The new LED module to generate xml for.</param>
        string GenerateModuleXml(LedModule module);
    }
}
