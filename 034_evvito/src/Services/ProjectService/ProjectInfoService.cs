/*
 * Manages projects through a project database service and keeps one luminaire image per project
 * through a second database service. Every operation on an existing project id first calls
 * CheckProjectExistence, so an unknown id raises ProjectNotFoundException before any other
 * database call. Uploaded images are hashed as sent, then scaled to fit within 400 by 400 pixels
 * and stored as PNG bytes. Reading an image falls back to an embedded demo PNG when none is
 * stored, and the returned file name is built from the hash. Geolocations are range-checked before
 * they are stored.
 */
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

namespace evvito.Services.ProjectService
{
    /// <summary>
    /// Carries the missing project id for callers; no message is passed to the base exception.
    /// </summary>
    public class ProjectNotFoundException : Exception
    {
        public long ProjectId { get; set; }
        public ProjectNotFoundException(long id)
        {
            ProjectId = id;
        }
    }

    public class ProjectLuminaireImageNotFoundException : Exception
    {
        public long ProjectId { get; set; }
        public ProjectLuminaireImageNotFoundException(long id)
        {
            ProjectId = id;
        }
    }

    public class GeolocationOutOfRangeException : Exception
    {
        /// <summary>
        /// Raised by ValidateGeolocation; the message lists the inclusive valid ranges.
        /// </summary>
        public GeolocationOutOfRangeException() : base("The provided geolocation is not in range. " +
            "Valid ranges are: " + "Lat: -90 .. 90" + " " + "Lon: -180 .. 180")
        {
        }
    }

    public class ProjectInfoService : IProjectInfoService
    {

        private readonly IProjectInfoDatabaseService _projectInfoDbService;
        private readonly IProjectLuminaireImageDatabaseService _projectLumImageDbService;

        public ProjectInfoService(IProjectInfoDatabaseService projectInfoDbService, IProjectLuminaireImageDatabaseService projectLumImageDbService)
        {
            _projectInfoDbService = projectInfoDbService;
            _projectLumImageDbService = projectLumImageDbService;
        }

        public long CreateProject(string name, string orderCode, string customer, string description, string owner)
        {
            return _projectInfoDbService.AddProject(name, orderCode, customer, description, owner);
        }

        /// <summary>
        /// The source project must exist. The copy itself is done by the database service, which
        /// returns the new project's id.
        /// </summary>
        public long CreateProjectFromExisting(long id, string name)
        {
            CheckProjectExistence(id);

            return _projectInfoDbService.CreateProjectFromExisting(id, name);
        }

        public void UpdateProject(long id, string name, string orderCode, string customer, string description)
        {
            CheckProjectExistence(id);

            _projectInfoDbService.UpdateProject(id, name, orderCode, customer, description);
        }

        public void DeleteProject(long id)
        {
            CheckProjectExistence(id);

            // The luminaire image cleanup runs while the project still exists, before the project
            // itself is deleted.
            _projectLumImageDbService.DeleteLuminaireImageIfOrphan(id);
            _projectInfoDbService.DeleteProject(id);
        }

        public ProjectInfo GetProject(long id)
        {
            CheckProjectExistence(id);

            return _projectInfoDbService.GetProject(id);
        }

        public IEnumerable<ProjectInfo> GetProjects(string owner)
        {
            return _projectInfoDbService.GetProjects(owner);
        }

        public PfOptions GetPfOptions(long projectId)
        {
            CheckProjectExistence(projectId);

            return _projectInfoDbService.GetProjectPfOptions(projectId);
        }

        public void UpdatePfOptions(long projectId, PfOptions options)
        {
            CheckProjectExistence(projectId);

            _projectInfoDbService.UpdateProjectPfOptions(projectId, options);
        }

        public GeoLocation GetLocation(long projectId)
        {
            CheckProjectExistence(projectId);

            return _projectInfoDbService.GetProjectGeoLocation(projectId);
        }

        public void SetLocation(long projectId, GeoLocation location)
        {
            // Validation runs before the existence check, so out-of-range input raises
            // GeolocationOutOfRangeException even for an unknown project id.
            ValidateGeolocation(location);
            
            CheckProjectExistence(projectId);

            _projectInfoDbService.SetOrUpdateProjectGeoLocation(projectId, location);
        }

        private void ValidateGeolocation(GeoLocation location)
        {
            // The bounds are inclusive: latitude 90 and longitude -180 pass, while latitude 90.1
            // throws.
            if (location.Latitude > 90 || location.Latitude < -90
                || location.Longitude > 180 || location.Longitude < -180)
           {
               throw new GeolocationOutOfRangeException();
           }
        }

        public void SetLuminaireImage(long projectId, Stream lumImage)
        {
            CheckProjectExistence(projectId);
            // The hash is taken from the uploaded bytes before resizing, so it identifies the
            // original file, not the stored PNG. Both helpers move back to the start of the
            // stream, so the stream must be seekable.
            string imageHash = ComputeImageHash(lumImage);
            byte[] finalImage = ResizeAndConvertImage(lumImage);

            _projectLumImageDbService.SetLuminaireImage(projectId, finalImage, imageHash);
        }

        public (Stream lumImage, string fileName) GetLuminaireImage(long projectId)
        {
            CheckProjectExistence(projectId);

            (byte[]? storedImage, string? hash) = _projectLumImageDbService.GetLuminaireImage(projectId);

            Stream lumImage;

            // When no image is stored, the embedded demo image is returned and its hash is
            // computed on the spot. Hashing rewinds the stream, so the caller reads it from the
            // start.
            if(storedImage != null)
            {
                lumImage = new MemoryStream(storedImage);
            }
            else
            {
                lumImage = LoadDemoImage();
                hash = ComputeImageHash(lumImage);
            }

            // The file name is the hash plus the png extension; for the demo image this is 64 hex
            // characters followed by .png.
            return (lumImage, hash + "." + _luminaireImageExtension);
        }

        private void CheckProjectExistence(long projectId)
        {
            bool exists = _projectInfoDbService.ProjectExists(projectId);
            if(!exists)
            {
                throw new ProjectNotFoundException(projectId);
            }
        }

        private Stream LoadDemoImage()
        {
            // Reads the PNG embedded in this assembly under the given manifest resource name; the
            // caller receives the open stream.
            var assembly = Assembly.GetAssembly(typeof(ProjectInfoService));
            string resourcePath = "evvito.Resources.LuminaireDemoImage.png";
            Stream stream = assembly!.GetManifestResourceStream(resourcePath)!;

            return stream;
        }

        /// <summary>
        /// Returns the SHA-256 of the stream's remaining bytes as 64 lowercase hex characters, two
        /// per byte through "x2". It then rewinds the stream so the stream can be read again.
        /// </summary>
        private static string ComputeImageHash(Stream lumImage)
        {
            using(var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(lumImage);
                lumImage.Seek(0, SeekOrigin.Begin);

                var hashString = new StringBuilder();

                for (int i = 0; i < hash.Length; i++)
                {
                    hashString.Append( hash[i].ToString("x2") );
                }

                return hashString.ToString();
            }
        }

        private static byte[] ResizeAndConvertImage(Stream lumImage)
        {
            try
            {
                lumImage.Seek(0, SeekOrigin.Begin);
                using (MemoryStream resultStream = new())
                {
                    Image image = Image.Load(lumImage);

                    double aspectRatio = (double)image.Width / image.Height;

                    int newWidth = image.Width;
                    int newHeigth = image.Height;

                    // An image that reaches 400 pixels on either side is scaled so its longer side
                    // becomes 400, keeping the aspect ratio and rounding away from zero. For
                    // example, 800x400 has ratio 2 and becomes 400x200; 300x600 has ratio 0.5 and
                    // becomes 200x400; 400x400 takes the else branch and stays 400x400. Smaller
                    // images keep their size but are still re-encoded as PNG.
                    if (image.Width >= _maxLuminaireImageWidth || image.Height >= _maxLuminaireImageHeight)
                    {
                        if (aspectRatio > 1)
                        {
                            newWidth = _maxLuminaireImageWidth;
                            newHeigth = (int)Math.Round(newWidth / aspectRatio, 0, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            newHeigth = _maxLuminaireImageHeight;
                            newWidth = (int)Math.Round(newHeigth * aspectRatio, 0, MidpointRounding.AwayFromZero);
                        }
                    }

                    image.Mutate(x => x.Resize(newWidth, newHeigth));
                    image.SaveAsPng(resultStream);
                    return resultStream.ToArray();
                }
            }
            catch (UnknownImageFormatException e)
            {
                throw new ProjectLuminaireImageFileInvalidException(e);
            }
        }

        private static readonly int _maxLuminaireImageWidth = 400;
        private static readonly int _maxLuminaireImageHeight = 400;
        private static readonly string _luminaireImageExtension = "png";
    }
}
