/*
 * Stores each distinct luminaire image once, keyed by its hash, and has projects refer to it by
 * that hash. Setting an image stages removal of the project's previous image if the project was
 * its last user, inserts the new image unless its hash already exists, and then repoints the
 * project. Reading joins the project to the image row by hash. All methods share one injected
 * context, so each SaveChanges commits whatever that context has pending.
 */
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database
{
    public class ProjectLuminaireImageDatabaseService
        : DatabaseServiceCommon, IProjectLuminaireImageDatabaseService
    {
        private readonly EvviToContext _context;
        private readonly ILogger _logger;
        public ProjectLuminaireImageDatabaseService(EvviToContext context, ILogger<ProjectInfoDatabaseService> logger):base(context)
        {
            _context = context;
            _logger = logger;
        }

        public void SetLuminaireImage(long projectId, byte[] luminaireImage, string imageHash)
        {
            // set project luminaire image
            var project = _context.ProjectInfo.SingleOrDefault(x => x.Id == projectId);

            if (project != null)
            {
                // Passing the new hash means that re-setting the same image keeps its row instead
                // of deleting it.
                MarkOldImageForDeletionIfNoMoreReferenced(project.LuminaireImageHash, imageHash);
                _context.SaveChanges();

                //add image to ProjectLuminaireImage table, if hash not present
                AddImageIfNotPresent(luminaireImage, imageHash);

                // The project is repointed only after the image row is stored, so its hash names
                // an existing row.
                project.LuminaireImageHash = imageHash;
                _context.SaveChanges();
            }
            else
            {
                _logger.LogInformation("Attempting to set a Luminaire Image for a project that has not been found.");
            }                        
        }

        public (byte[]?, string?) GetLuminaireImage(long projectId)
        {
            // This is an inner join, so an unknown project, a project without a hash, or a hash
            // with no image row all yield (null, null).
            return (from p in _context.ProjectInfo
             join i in _context.ProjectLuminaireImage on p.LuminaireImageHash equals i.Hash
             where p.Id == projectId
             select new
             {
                 Image = i.Image,
                 Hash = i.Hash
             }).SingleOrDefault() is { } resultSet
                ? (resultSet.Image, resultSet.Hash)
                : (null, null);
        }

        public void DeleteLuminaireImageIfOrphan(long projectId)
        {
            var project = _context.ProjectInfo.SingleOrDefault(x => x.Id == projectId);

            // && short-circuits, so nothing is marked or saved for a missing project, and nothing
            // is saved when no image was marked.
            if (project != null && MarkOldImageForDeletionIfNoMoreReferenced(project.LuminaireImageHash))
            {
                _context.SaveChanges();
            }
        }

        private void AddImageIfNotPresent(byte[] luminaireImage, string imageHash)
        {
            if (!_context.ProjectLuminaireImage.Any(x=>x.Hash== imageHash))
            {
                var newImage = new ProjectLuminaireImage()
                {
                    Hash = imageHash,
                    Image = luminaireImage
                };
                _context.ProjectLuminaireImage.Add(newImage);
                // A failed save is accepted only if another request inserted the same hash first;
                // detaching the entity keeps later SaveChanges calls from retrying it.
                try
                {
                    _context.SaveChanges();
                }
                catch (Exception)
                {
                    //could happen, if image got added faster than the hash check
                    //meaning, that the image already exists.
                    _context.ProjectLuminaireImage.Remove(newImage);
                    // Re-querying after the detach tells a duplicate insert, which is swallowed,
                    // apart from any other failure, which is rethrown.
                    if (!_context.ProjectLuminaireImage.Any(x => x.Hash == imageHash))
                    {
                        throw;
                    }
                }                               
            }            
        }

        /// <summary>
        /// Only stages the removal and returns true when it did; callers must call SaveChanges
        /// themselves. The count includes the current project: two projects sharing a hash give 2,
        /// and the image is kept.
        /// </summary>
        private bool MarkOldImageForDeletionIfNoMoreReferenced(string oldImageHash, string? newImageHash = null)
        {
            if (!String.IsNullOrEmpty(oldImageHash) && oldImageHash != newImageHash)
            {
                var referencesCount = _context.ProjectInfo.Count(x => x.LuminaireImageHash == oldImageHash);
                if (referencesCount<=1)
                {
                    // Single throws if no image row exists for the old hash.
                    var oldImage = _context.ProjectLuminaireImage.Single(x => x.Hash == oldImageHash);
                    _context.ProjectLuminaireImage.Remove(oldImage);
                    return true;
                }
            }
            return false;
        }       
    }
}
