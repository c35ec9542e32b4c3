/*
 * Converts a source luminaire configuration into one for a given list of destination drivers.
 * Results come from a local file cache when possible and otherwise from a cloud service.
 * FamilyProgrammingSearchAndMap drives the flow: it hashes the source and looks up a cache file
 * named from that hash plus each driver's GTIN and firmware major. It then checks the decoded
 * result against the requested drivers. On a miss or mismatch it posts the source file to the
 * conversion endpoint, writes the returned bytes into the cache and reads them back through the
 * same cache path. Init runs in both constructors before any lookup.
 */
namespace RentaVik.FamilyProgramming
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Xml.Serialization;
    using RentaVik.Common;
    using RentaVik.Importers;
    using RentaVik.ProgrammingCommon;
    using RentaVik.XmlData;
    using Newtonsoft.Json;
    using OnlineServices;

    /// <summary>
    /// Shape of the optional override file read by CheckExtraConfiguration; its BaseUrl is used
    /// only when UseNewUrl is true and MagicValue matches MagicString as judged by Utils.StrCmp.
    /// </summary>
    [Serializable]
    public class FamilyConfigurationXml
    {
        public bool UseNewUrl { get; set; }
        public string BaseUrl { get; set; }
        public string MagicValue { get; set; }
    }


    public class FamilyProgrammingCloud : IFamilyProgramming
    {
        private static string MagicString = "SyrovioUseNewData";
        private static string CacheSubDir = @"Tuner4TRONIC\RentaVik4\Cache";
        /// <summary>
        /// Used as a relative path, so File.Exists resolves it against the process's current
        /// directory, not a special folder as CachePath does.
        /// </summary>
        private static string FamilyConfigurationFilePath = @"Tuner4TRONIC\RentaVik4\familyConfig.xml";
        private static string LogPath => Path.Combine(TunerCloud.ConfigPath, "familylog.txt");
        private static string FamilyReceivePath => Path.Combine(TunerCloud.ConfigPath, "fpout.dat");
        private static string CachePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CacheSubDir);
        /// <summary>
        /// Static, so it is shared by all instances; every Init reassigns it from TunerCloud, and
        /// FamilyProgrammingSearchAndMap reports InternalApiError while it is null and the cache
        /// has no usable entry.
        /// </summary>
        private static HttpClient HttpInstance = null;
        private string FamilyConversionUrl = "/zenbevio/api/v1/family/multidriver";
        private string FamilyCheckUrl = "/zenbevio/api/v1/family/checkmultidriver";
        /// <summary>
        /// Prefix for both endpoint paths, joined by plain string concatenation together with the
        /// driver query string; set in Init, possibly replaced by the override file or
        /// ChangeBaseUrl.
        /// </summary>
        private string BaseUrl = "";

        public FamilyProgrammingCloud()
        {
            // Default cache lifetime of 200 days, passed to MaintainCacheFiles.
            Init(200);
        }

        public FamilyProgrammingCloud(int cacheLifeDays)
        {
            Init(cacheLifeDays);
        }

        private static void LogMessage(string text)
        {
            LogMessage(new List<string> { text });
        }

        /// <summary>
        /// Stamps each line with the local time before appending; a failing append is swallowed, so
        /// logging problems do not reach the caller.
        /// </summary>
        private static void LogMessage(List<string> text)
        {
            List<string> textToLog = new List<string>();
            foreach (string s in text)
                textToLog.Add(DateTime.Now.ToString() + ": " + s);

            try
            {
                File.AppendAllLines(LogPath, textToLog);
            }
            catch { }
        }

        /// <summary>
        /// Order matters: TunerCloud is initialized before its base URL and client are read, and
        /// CheckExtraConfiguration runs after the default base URL is set so the override can
        /// replace it.
        /// </summary>
        private void Init(int cacheLifeDays)
        {
            TunerCloud.InitInstance();
            BaseUrl = TunerCloud.TunerCloudBase.Trim();
            HttpInstance = TunerCloud.HttpInstance;

            // Check if there is an extra configuration for this service
            CheckExtraConfiguration();

            MaintainCacheFiles(cacheLifeDays);
        }

        /// <summary>
        /// A null or empty value resets to TunerCloud's trimmed base; any other value is stored as
        /// given, without trimming.
        /// </summary>
        public void ChangeBaseUrl(string newUrl)
        {
            if (string.IsNullOrEmpty(newUrl))
            {
                BaseUrl = TunerCloud.TunerCloudBase.Trim();
                return;
            }

            BaseUrl = newUrl;
        }

        private void CheckExtraConfiguration()
        {
            string FilePath = FamilyConfigurationFilePath;
            if (File.Exists(FilePath))
            {
                FamilyConfigurationXml cfg;
                XmlSerializer deserializer = new XmlSerializer(typeof(FamilyConfigurationXml));
                // Any read or parse failure leaves cfg null, which keeps the base URL taken from
                // TunerCloud.
                try
                {
                    string xmlData = File.ReadAllText(FilePath);
                    cfg = (FamilyConfigurationXml)deserializer.Deserialize(new StringReader(xmlData));
                }
                catch
                {
                    cfg = null;
                }

                if (cfg != null && (cfg.UseNewUrl == true && Utils.StrCmp(cfg.MagicValue, MagicString)))
                {
                    BaseUrl = cfg.BaseUrl.Trim();
                }
            }
        }

        /// <summary>
        /// Deletes the files directly under the cache folder (subfolders are left alone), creating
        /// the folder first if it is missing; every exception is ignored.
        /// </summary>
        public static void ClearCache()
        {
            try
            {
                if (!Directory.Exists(CachePath))
                {
                    Directory.CreateDirectory(CachePath);
                }

                DirectoryInfo info = new DirectoryInfo(CachePath);
                foreach (FileInfo file in info.EnumerateFiles())
                {
                    File.Delete(file.FullName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A file's age is measured from its creation time, which GetFromCacheIfPreset resets on
        /// each hit. With the default 200 days, a file created 201 days ago and not read since is
        /// deleted, while one read yesterday is kept.
        /// </summary>
        private void MaintainCacheFiles(int CacheLifeDays)
        {
            // Cache path
            try
            {
                if (!Directory.Exists(CachePath))
                {
                    Directory.CreateDirectory(CachePath);
                }

                DirectoryInfo info = new DirectoryInfo(CachePath);
                foreach (FileInfo file in info.EnumerateFiles())
                {
                    if ((DateTime.Now - file.CreationTime).TotalDays > CacheLifeDays)
                    {
                        File.Delete(file.FullName);
                    }
                }
            }
            catch (Exception ex1)
            {
                LogMessage("Exception: " + ex1.Message);
            }

            // Reduce size of log file
            try
            {
                if (File.Exists(LogPath))
                {
                    // Once the log exceeds 1024000 bytes, only its last 200 lines are kept; a
                    // shorter file is rewritten whole because Skip with a negative count skips
                    // nothing.
                    if ((new FileInfo(LogPath)).Length > 1024000)
                    {
                        var Log = File.ReadAllLines(LogPath);
                        File.WriteAllLines(LogPath, Log.Skip(Log.Length - 200).ToArray());
                    }
                }
            }
            catch { }
    }
        /// <summary>
        /// The key is the hash followed by each driver's GTIN and firmware major in list order,
        /// without separators, plus ".luc". For example, hash "ab" with GTIN 123 and firmware 4
        /// gives "ab1234.luc". Reordering the drivers changes the name.
        /// </summary>
        private string GetCacheFileName(string hash, List<EcgIdentification> ecgs)
        {
            string FileIdentity = hash;
            for (int i = 0; i < ecgs.Count; i++)
            {
                FileIdentity += ecgs[i].GTIN.ToString() + ecgs[i].FwMajor.ToString();
            }
            FileIdentity += ".luc";

            return FileIdentity;
        }

        private string GetCacheFilePath(string hash, List<EcgIdentification> ecgs)
        {
            // Joined with a backslash, so the path follows Windows separators.
            return CachePath + @"\" + GetCacheFileName(hash, ecgs);
        }

        private bool IsEcgCached(string hash, List<EcgIdentification> ecgs)
        {
            string file = GetCacheFilePath(hash, ecgs);
            return File.Exists(file);
        }

        /// <summary>
        /// Decodes in two stages, selvolix_decoder and then xml_serial_importer; a null from either
        /// deletes the file as corrupt and returns null. A hit resets all three timestamps to now,
        /// which restarts the file's age for MaintainCacheFiles.
        /// </summary>
        private LuminaireDescriptionData GetFromCacheIfPreset(string hash, List<EcgIdentification> ecgs)
        {
            if (!IsEcgCached(hash, ecgs))
                return null;

            LuminaireDescriptionData ldd = null;
            string FilePath = GetCacheFilePath(hash, ecgs);

            var temp = selvolix_decoder.Retrieve_luminaire_configuration(FilePath);
            try
            {
                if (temp == null)
                {
                    // File is corrupted: remove it and return
                    File.Delete(FilePath);
                    return null;
                }
                ldd = xml_serial_importer.decode_luminaire_configuration(temp);

                if (ldd == null)
                {
                    // File is corrupted: remove it and return
                    File.Delete(FilePath);
                    return null;
                }
            }
            catch (Exception ex2)
            {
                LogMessage("Exception: " + ex2.Message);
                return null;
            }

            try
            {
                File.SetCreationTime(FilePath, DateTime.Now);
                File.SetLastWriteTime(FilePath, DateTime.Now);
                File.SetLastAccessTime(FilePath, DateTime.Now);
            }
            catch (Exception ex2)
            {
                LogMessage("Exception: " + ex2.Message);
            }

            return ldd;
        }

        /// <summary>
        /// Overwrites any file with the same key; a failure is only logged, so the caller's
        /// follow-up read finds whatever file, if any, is already there.
        /// </summary>
        private void CacheConvertedData(string hash, List<EcgIdentification> ecgs, byte[] data)
        {
            string FilePath = GetCacheFilePath(hash, ecgs);
            try
            {
                Directory.CreateDirectory(CachePath);
                File.WriteAllBytes(FilePath, data);
            }
            catch (Exception ex2)
            {
                LogMessage("Exception (CacheData): " + ex2.Message);
            }
        }

        private void RemoveFromCache(string hash, List<EcgIdentification> ecgs)
        {
            string FilePath = GetCacheFilePath(hash, ecgs);
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex3)
            {
                LogMessage("Exception (remove from cache): " + ex3.Message);
            }
        }

        /// <summary>
        /// Posts the source file as multipart field prodFile, with the drivers in a driverInfos
        /// query string, and returns the body bytes with Ok on status 200. Exceptions are logged
        /// and return null with whatever result was set so far, which is EcgsNotSupported if none
        /// was.
        /// </summary>
        private byte[] GetFromCloud(LuminaireDescriptionData source, List<EcgIdentification> ecgs, out FamilyProgrammingResult conversionResult, out FamilyProgrammingMessagesContainer errorMessages)
        {
            MultipartFormDataContent body = new MultipartFormDataContent();
            errorMessages = null;
            conversionResult = FamilyProgrammingResult.EcgsNotSupported;

            body.Add(new ByteArrayContent(File.ReadAllBytes(source.FilePath)), "prodFile", "file.osrtup");

            // Two drivers give "?driverInfos=A;B", where A and B are each driver's GetString()
            // output.
            string driverInfo = "?driverInfos=";
            for (int i = 0; i < ecgs.Count; i++)
            {
                if (i > 0)
                    driverInfo += ";";
                driverInfo += ecgs[i].GetString();
            }
            LogMessage("-- Cloud request: " + driverInfo);

            try
            {
                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,

                    RequestUri = new Uri(BaseUrl + FamilyConversionUrl + driverInfo),
                    Headers =
                    {
                        { "X-API-KEY", TunerCloud.ApiKeySecret },
                    },
                    Content = body
                };

                // .Result blocks the calling thread until the response arrives.
                var response = HttpInstance.SendAsync(request).Result;

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var resultData = response.Content.ReadAsByteArrayAsync().Result;
                    conversionResult = FamilyProgrammingResult.Ok;

                    try
                    {
                        // Keeps a copy of the last successful response at FamilyReceivePath;
                        // failing to write it does not change the result.
                        File.WriteAllBytes(FamilyReceivePath, resultData);
                    }
                    catch { }

                    return resultData;
                }
                else
                {
                    var responseText = response.Content.ReadAsStringAsync().Result;
                    LogMessage(string.Format("Cloud conversion response: {0}: {1}", ((int)response.StatusCode), responseText));

                    // The failed conversion is followed by a check of the same file, with a new
                    // body and request. A 200 on the check is read as JSON error messages and
                    // reported as ConversionFailed, not as converted data.
                    body = new MultipartFormDataContent();
                    body.Add(new ByteArrayContent(File.ReadAllBytes(source.FilePath)), "prodFile", "file.osrtup");

                    // A new HttpRequestMessage is built because HttpClient refuses to send the
                    // same request message twice.
                    request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,

                        RequestUri = new Uri(BaseUrl + FamilyCheckUrl + driverInfo),
                        Headers =
                        {
                            { "X-API-KEY", TunerCloud.ApiKeySecret },
                        },
                        Content = body
                    };

                    response = HttpInstance.SendAsync(request).Result;

                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var resultData = response.Content.ReadAsStringAsync().Result;
                        FamilyProgrammingMessagesContainer data = JsonConvert.DeserializeObject<FamilyProgrammingMessagesContainer>(resultData);
                        errorMessages = data;
                        conversionResult = FamilyProgrammingResult.ConversionFailed;
                    }
                    else
                    {
                        conversionResult = FamilyProgrammingResult.GenericError;
                        responseText = response.Content.ReadAsStringAsync().Result;
                        LogMessage(string.Format("Cloud check response: {0}: {1}", ((int)response.StatusCode), responseText));
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("Cloud Exception: " + ex.ToString()));
            }

            return null;
        }


        /// <summary>
        /// True only when every requested driver matches some source driver by GTIN and firmware
        /// major, with hardware left at 0 on both sides. An empty request list returns true, and
        /// extra source drivers do not cause a mismatch.
        /// </summary>
        private bool AreDriversMatching(LuminaireDescriptionData source, List<EcgIdentification> DestinationEcgs)
        {
            foreach (var destEcg in DestinationEcgs)
            {
                if (!source.GetEcgDescriptions().Any(x => FamilyProgrammingDeviceList.ExtendedEcgComparison(x.GetGTIN(), destEcg.GTIN, x.GetFwMajor(), destEcg.FwMajor)))
                {
                    return false;
                }
            }
            return true;
        }

        public FamilyProgrammingResult FamilyProgrammingSearchAndMap(LuminaireDescriptionData SourceEcg, List<EcgIdentification> DestinationEcgs, out LuminaireDescriptionData DestinationEcg, out FamilyProgrammingMessagesContainer ErrorMessages)
        {
            string hash = SourceEcg.GetLuminaireHashAlternative();
            var Destination = GetFromCacheIfPreset(hash, DestinationEcgs);
            ErrorMessages = null;
            if (Destination != null)
            {
                // A cached file that fails validation or does not cover the requested drivers is
                // deleted, and the cloud is asked again.
                if (LuminaireDescriptionData.IsLuminaireValid(Destination) && AreDriversMatching(Destination, DestinationEcgs))
                {
                    // Workaround data from the source's first driver is copied onto the result's
                    // first driver, on cache hits and fresh conversions alike.
                    Destination.GetFirstEcg().CopyWorkarounds(SourceEcg.GetFirstEcg().EcgWorkaroundData);
                    DestinationEcg = Destination;
                    return FamilyProgrammingResult.Ok;
                }
                else
                {
                    LogMessage("Invalid cache file found, removing it: " + GetCacheFileName(hash, DestinationEcgs));
                    RemoveFromCache(hash, DestinationEcgs);
                }
            }

            // Checked after the cache lookup, so a usable cached result is returned even without a
            // client.
            if (HttpInstance == null)
            {
                DestinationEcg = null;
                return FamilyProgrammingResult.InternalApiError;
            }

            FamilyProgrammingResult getResult;
            var cloudResponse = GetFromCloud(SourceEcg, DestinationEcgs, out getResult, out ErrorMessages);
            if (cloudResponse == null)
            {
                DestinationEcg = null;
                return getResult;
            }

            CacheConvertedData(hash, DestinationEcgs, cloudResponse);

            // Reading back through the cache gives fresh data the same decode and validation as a
            // hit; if the write failed and no file exists, ldd is null.
            var ldd = GetFromCacheIfPreset(hash, DestinationEcgs);
            if (LuminaireDescriptionData.IsLuminaireValid(ldd) && AreDriversMatching(ldd, DestinationEcgs))
            {
                ldd.GetFirstEcg().CopyWorkarounds(SourceEcg.GetFirstEcg().EcgWorkaroundData);
                DestinationEcg = ldd;
                return FamilyProgrammingResult.Ok;
            }
            else
            {
                // Logs the hash and the first requested driver's GTIN, firmware and hardware
                // against the first decoded driver's values.
                LogMessage("Invalid data received from the cloud. Expected: " + string.Format("{0},{1},{2},{3}", hash,
                    DestinationEcgs.First().GTIN, DestinationEcgs.First().FwMajor, DestinationEcgs.First().HwMajor) +
                    ", Received " + (ldd == null ? "no data" : string.Format("{0},{1},{2}", ldd.ECGDescriptions.ECGDescription.First().GetGTIN(), ldd.ECGDescriptions.ECGDescription.First().GetFwMajor(), ldd.ECGDescriptions.ECGDescription.First().GetHwMajor())));
                // Deleting the bad file makes the next call go back to the cloud instead of
                // finding it again.
                RemoveFromCache(hash, DestinationEcgs);
                DestinationEcg = null;
                return FamilyProgrammingResult.InvalidDataReceived;

            }
        }
    }
}
