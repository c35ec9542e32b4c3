using System.IO;
using Microsoft.AspNetCore.Http;
using DDStoreApi.Database;
using DDStoreApi.Models;
using System.Xml.Linq;
using System.Linq;
using DDStoreApi.Services.Contracts;

namespace DDStoreApi.Services
{
    public class DdFileImportService : IDdFileImportService
    {
        private IDataLocationService _dataLocation;
        private IDDf2FFServiceClient _dDf2FF;

        public bool UpdatedEntry { get; private set; }

        public DdFileImportService(IDataLocationService dataLocation, IDDf2FFServiceClient dDf2FF)
        {
            _dataLocation = dataLocation;
            _dDf2FF = dDf2FF;
        }

        /// <summary>
        /// Writes both files under the same base name, with the feature file taking the .fea
        /// extension, e.g. "abc_as.xml" and "abc_as.fea"; existing files are overwritten.
        /// </summary>
        private void CopyDdAndFeaFile(IDataLocationService dataLocation, string fileName, string ddContent, string ffContent)
        {
            string ddName = dataLocation.GetFullXmlFilePath(fileName);
            string ffName = dataLocation.GetFullXmlFilePath(Path.ChangeExtension(fileName, ".fea"));

            System.IO.File.WriteAllText(ddName, ddContent);
            System.IO.File.WriteAllText(ffName, ffContent);
        }

        /// <summary>
        /// Import a module file to the database, making sure the basic code is unique.
        /// </summary>
        /// <param name="moduleXml"></param>
        /// <param name="feaXml"></param>
        /// <param name="dbContext"></param>
        /// <returns></returns>
        public (DdInfo,bool) ImportDdFile(IFormFile moduleXml, IFormFile feaXml, DDMetaInfosContext dbContext)
        {
            DdInfo ddInfo = null;
            DdInfo existingDdInfo = null;

            // extracting basic code from the file (if exists, otherwise load would fail)
            using (Stream moduleXmlStream = moduleXml.OpenReadStream())
            using (StreamReader moduleXmlReader = new StreamReader(moduleXmlStream))
            {
                var input = moduleXmlReader.ReadToEnd();
                // The content is rewritten before parsing, so the parsed info, the stored files
                // and the conversion input all carry the altered vendor, image and type name.
                input = ChangeDDXml2Alpha(input);
                ddInfo = DdInfoMetaInfoParser.Parse(new StringReader(input));

                existingDdInfo = dbContext.SearchUniqueBasicCode(ddInfo.basicCode, ddInfo.Brand);

                // Try to generate the feature file from dd-file and if the control entry has been attached, it will be overwritten
                string featureFile = null;
                if (feaXml == null)
                {
                    // Without an uploaded feature file, one is generated remotely; a conversion
                    // failure throws before any file is written or the database is touched.
                    featureFile = _dDf2FF.ConvertDDFile2FeatureFile(input, false);
                }
                else
                {
                    using (var featureXmlStream = feaXml.OpenReadStream())
                    using (var featureXmlReader = new StreamReader(featureXmlStream))
                    {
                        var raw = featureXmlReader.ReadToEnd();
                        featureFile = ChangeDDXml2Alpha(raw);
                    }
                }

                // copy XML file to data/xml/ for api endpoint configuration querying
                CopyDdAndFeaFile(_dataLocation, ddInfo.xmlRef, input, featureFile);

                // if entry not found in the database, new insert
                if (existingDdInfo == null)
                {
                    ddInfo = dbContext.Add(ddInfo).Entity;
                }
                else
                {
                    // otherwise update record in the database (with same id as found in the database)
                    // first detach fount entry
                    dbContext.Entry(existingDdInfo).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    // ... and then attach search result
                    ddInfo = dbContext.Attach(ddInfo).Entity;
                    // update id of controller so sql update is applied correctly (at the end)
                    ddInfo.Id = existingDdInfo.Id;
                    // set controller to modified
                    dbContext.Entry(ddInfo).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                }
                dbContext.SaveChanges();
            }
            return (ddInfo, existingDdInfo != null);
        }

        private string GetFileName(string fileName)
        {
            return Path.ChangeExtension(Path.GetFileNameWithoutExtension(fileName) + "_as", Path.GetExtension(fileName));
        }

        /// <summary>
        /// Requires MetaData, ImageFileName and DeviceTypeName to exist; a missing one throws
        /// NullReferenceException. Vendor is optional.
        /// </summary>
        private string ChangeDDXml2Alpha(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            XElement metaData = xDoc.Root.Element("MetaData");
            XElement vendor = metaData.Element("Vendor");
            if (vendor != null)
            {
                vendor.Value = "OSRAMALPHA";
            }
            XElement image = metaData.Element("ImageFileName");
            image.Value = "esample.png";
            XElement type = metaData.Element("DeviceTypeName");
            type.Value = type.Value + " - Alpha";
            var modifiedXml = xDoc.ToString();
            return modifiedXml;
        }
    }
}
