/*
 * Answers existence checks for projects and their drivers by running Any queries on the injected
 * context.
 */
using System.Linq;
using evvito.Database.Contracts;

namespace evvito.Database
{
    public class DatabaseServiceCommon : IDatabaseServiceCommon
    {
        private readonly EvviToContext _context;

        public DatabaseServiceCommon(EvviToContext context)
        {
            _context = context;
        }
        
        /// <summary>
        /// Returns (project found, driver found under that project); the second check matches on
        /// both project id and driver id, so a driver belonging to another project reports false.
        /// </summary>
        public (bool, bool) ProjectAndDriverExists(long projectId, long driverId)
        {
            return (_context.ProjectInfo.Any(x => x.Id == projectId),
                    _context.ProjectDriverInfo.Any(x => x.ProjectId == projectId && x.Id == driverId));
        }

        public bool ProjectExists(long projectId)
        {
            return (_context.ProjectInfo.Any(x => x.Id == projectId));
        }
    }
}
