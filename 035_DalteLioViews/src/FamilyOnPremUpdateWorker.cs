/*
 * Checks for, downloads and installs an update to the on-premises family database, reporting each
 * stage as localized text through Message and signalling the end through CheckDone. PeformCheck
 * runs the whole sequence on the caller's thread. First it deletes any leftover temporary archive
 * and tests connectivity. It then asks the cloud service for an update relative to the local
 * database version, writes the returned bytes to a zip file under local application data, hands
 * that file to the importer and deletes it. CheckDone is raised after every outcome that does not
 * throw, including connection errors and an already current database.
 */
using System;
using System.Threading;
using System.IO;

using RentaVik.Importers;
using RentaVik.CommonWpf.Views;
using OnlineServices;
using Languages.Resources;

namespace DalteLio.Views
{
    public class FamilyOnPremUpdateWorker : IUpdateWorker
    {
        public event Action CheckDone;

        public event Action<string> Message;

        #region Properties
        /// <summary>
        /// Rebuilt on each access; the same path is used to clear a stale archive, write the
        /// download, import it and delete it afterwards.
        /// </summary>
        private static string TempFullPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Tuner4TRONIC","RentaVik4","FppTemp.zip");
        #endregion

        #region Public
        /// <summary>
        /// Blocks until the whole check finishes; the token is only passed on to the cloud download
        /// call.
        /// </summary>
        public void PeformCheck(CancellationToken cancelSource)
        {
            Message?.Invoke(LangStrings.tCheckingForUpdate);
            CheckUpdateTask(cancelSource);
        }
        #endregion

        #region Private
        private void CheckUpdateTask(CancellationToken cancelSource)
        {
            //Remove previously saved file
            try{
                // Errors while deleting a leftover archive are ignored so the check still goes
                // ahead; WriteAllBytes later overwrites any file that remains.
                if (File.Exists(TempFullPath)) File.Delete(TempFullPath);
            }catch{}

            // Refreshes IsInternetAvailable, which the next line reads, so this call must come
            // first.
            TunerCloud.CheckInternetAvailable();
            if (!TunerCloud.IsInternetAvailable)
            {
                Message?.Invoke(LangStrings.tUpdateConnectionError);
            }
            else
            {
                // buffer is only read in the UpdatedSuccess case; any result other than
                // UpdatedSuccess or UpToDate is reported as a connection error.
                switch (TunerCloud.CloudUpdateFamilyOnPremDatabase(OnPremDatabaseImporter.GetCurrentDatabaseVersion(), out byte[] buffer, cancelSource))
                {
                    case DatabaseUpdateResult.UpdatedSuccess:
                        Message?.Invoke(LangStrings.tProcessingTheUpdate);

                        //Write ZIP file
                        try
                        {
                            File.WriteAllBytes(TempFullPath, buffer); //Create temporary file
                            switch (OnPremDatabaseImporter.ProcessUpdateArchive(TempFullPath, out string strVersions))
                            {
                                case DbUpdateResult.UpdateSucessAllImported:
                                // A partial import is reported with the same success message as a
                                // full import.
                                case DbUpdateResult.UpdateSucessPartialImported:
                                    Message?.Invoke(LangStrings.tDatabaseUpdated);
                                    break;
                                case DbUpdateResult.UpdateFail:
                                case DbUpdateResult.NoFileError:
                                case DbUpdateResult.FileCorrupted:
                                case DbUpdateResult.MultipleFilesError:
                                default:
                                    Message?.Invoke(LangStrings.tUpdateError);
                                    break;
                            }

                            //Remove the file in the end
                            if (File.Exists(TempFullPath)) File.Delete(TempFullPath);
                        }
                        catch
                        {
                            // Any exception from writing, importing or deleting ends up here, so
                            // the archive can stay on disk until the next check deletes it at the
                            // start.
                            Message?.Invoke(LangStrings.tCantWriteDatabaseFiles);
                        }
                        break;
                    case DatabaseUpdateResult.UpToDate:
                        Message?.Invoke(LangStrings.tDatabaseAlreadyUpdated);
                        break;
                    default:
                        Message?.Invoke(LangStrings.tUpdateConnectionError);
                        break;
                }
            }

            CheckDone?.Invoke();
        }
        #endregion
    }
}
