/*
 * Uploads a production file to the cloud report service and returns the converted report through
 * the ReportLoadingComplete event. Init must run first to take the HTTP client and base address
 * from TunerCloud; until then, ContactCloud only raises the event with null.
 * StartConvertReportTask runs the upload on a task, ConvertReportforDll on the caller's thread.
 * Subscribers get the file path plus the response body, or null on any failure.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;

namespace OnlineServices
{
    public class ReportConversionService
    {
        public static string ServerBaseAddress = "";


        private static HttpClient HttpInstance = null;

        public static event Action<string, string> ReportLoadingComplete;

        /// <summary>
        /// Copies the current TunerCloud values once; later changes there are not seen until Init
        /// runs again.
        /// </summary>
        public static void Init()
        {
            HttpInstance = TunerCloud.HttpInstance;
            ServerBaseAddress = TunerCloud.TunerCloudBase;
        }

        // Will start the report conversion in an async even
        public static void StartConvertReportTask(string ProductionFilePath)
        {
            // The task is started but never awaited, so ReportLoadingComplete is raised on a
            // thread-pool thread, not the caller's.
            Task task = new Task(() => ContactCloud(ProductionFilePath));
            task.Start();
        }


        public static void ConvertReportforDll(string ProductionFilePath)
        {
            ContactCloud(ProductionFilePath);
        }

        /// <summary>
        /// Posts the file bytes as a multipart part named "pf" with file name "file.osrtup",
        /// sending the TunerCloud key in the X-API-KEY header. The address is ServerBaseAddress
        /// followed directly by the fixed path. The call blocks on Result. Only status 200 passes
        /// the body to subscribers; any other status, an unreadable file or an exception gives
        /// null.
        /// </summary>
        private static void ContactCloud(string FilePath)
        {
            if (TunerCloud.IsCloudEnabled && HttpInstance != null)
            {
                try
                {
                    string postPath;
                    var multipartFormDataContent = new MultipartFormDataContent();
                    
                    postPath = "/zenbevio/api/v1/projects/reportfrompf";

                    multipartFormDataContent.Add(new ByteArrayContent(File.ReadAllBytes(FilePath)), "pf", "file.osrtup");

                    //Set the full path and headers
                    var httpRequestMessage = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(ServerBaseAddress + postPath),
                        Headers = {
                                        { "X-API-KEY", TunerCloud.ApiKeySecret},
                                  },
                        Content = multipartFormDataContent
                    };

                    HttpResponseMessage response = HttpInstance.SendAsync(httpRequestMessage).Result;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string json = response.Content.ReadAsStringAsync().Result;
                        // Fire off event that the report has been loaded
                        ReportLoadingComplete?.Invoke(FilePath, json);
                    }
                    else
                    {
                        ReportLoadingComplete?.Invoke(FilePath, null);
                    }
                }
                catch
                {
                    ReportLoadingComplete?.Invoke(FilePath, null);
                }
            }
            else
            {
                ReportLoadingComplete?.Invoke(FilePath, null);
            }
        }
    }
}
