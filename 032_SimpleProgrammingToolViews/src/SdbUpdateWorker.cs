/*
 * Checks a cloud service for a newer database and, when one arrives, saves it over the local
 * database file, reporting progress through two events. PeformCheck posts a "checking" message and
 * then runs the whole check on the calling thread. Internet availability is tested first; only
 * when it is available is the local database version sent to the cloud call. CheckDone is raised
 * once per check, and Message carries each status string, so subscribers learn both completion and
 * outcome.
 */
using System;
using System.Threading;
using RentaVik.Importers;
using OnlineServices;
using RentaVik.CommonWpf.Views;

namespace SimpleProgrammingTool.Views
{
    public class SdbUpdateWorker : IUpdateWorker
    {
        public event Action? CheckDone;
        public event Action<string>? Message;
        public void PeformCheck(CancellationToken cancelSource)
        {
            Message?.Invoke(Languages.Resources.LangStrings.tCheckingForUpdate);

            CheckUpdateTask(cancelSource);
        }

        private void CheckUpdateTask(CancellationToken cancelSource)
        {
            // Availability is refreshed first and then read from IsInternetAvailable.
            TunerCloud.CheckInternetAvailable();
            if (!TunerCloud.IsInternetAvailable)
            {
                Message?.Invoke(Languages.Resources.LangStrings.tUpdateConnectionError);
                // On this path CheckDone follows the error message, whereas after the cloud call
                // it fires before the result message.
                CheckDone?.Invoke();
                return;
            }

            // databaseContent is read only in the UpdateFetched branch.
            var result = TunerCloud.CloudUpdateSimpleProgrammingToolDatabase(EcgDatabaseImporter.GetCurrentDatabaseVersion(), out var databaseContent, cancelSource);

            CheckDone?.Invoke();

            switch (result)
            {
                case DatabaseUpdateResult.UpdateFetched:
                    try
                    {
                        // Any exception from the write, such as a locked or read-only file,
                        // becomes the can't-write message instead of propagating.
                        System.IO.File.WriteAllBytes(EcgDatabaseImporter.GetDatabaseLocation(), databaseContent);

                        Message?.Invoke(Languages.Resources.LangStrings.tDatabaseUpdated);
                    }
                    catch
                    {
                        Message?.Invoke(Languages.Resources.LangStrings.tCantWriteDatabaseFiles);
                    }
                    break;
                case DatabaseUpdateResult.AlreadyUpToDate:
                    Message?.Invoke(Languages.Resources.LangStrings.tDatabaseAlreadyUpdated); 
                    break;
                // Any other result is reported the same way as having no connection.
                default:
                    Message?.Invoke(Languages.Resources.LangStrings.tUpdateConnectionError);
                    break;
            }
        }
    }
}
