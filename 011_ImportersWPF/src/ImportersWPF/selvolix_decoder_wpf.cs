/*
 * Loads a named image out of a zip archive into a WPF BitmapImage, returning null and raising
 * OnLog with a warning when anything in the read fails.
 */
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Imaging;
using RentaVik.Common;

namespace ImportersWPF
{
    /// <summary>
    /// This class is the osrtx decoder for wpf project
    /// </summary>
    public class selvolix_decoder_wpf
    {
        #region Log Event
        /// <summary>
        /// Raised with a warning-severity entry whenever Retrieve_ECG_Image catches an exception;
        /// with no subscribers only the null return signals failure.
        /// </summary>
        public static event System.EventHandler<LogEventArgs> OnLog;
        #endregion

        public static BitmapImage Retrieve_ECG_Image(string path, string imageName)
        {
            try
            {
                // Retreive archive and the image
                using (ZipArchive arch = ZipFile.OpenRead(path))
                {
                    var entry = arch.GetEntry(imageName);

                    // Retries with spaces written as %20, so "ECG 1.png" is also found when stored
                    // as "ECG%201.png".
                    if (entry == null)
                        entry = arch.GetEntry(imageName.Replace(" ", "%20"));


                    // Transform the ZipArchiveEntry into a BitmapImage (for WPF)
                    byte[] imageBytes = new BinaryReader(entry.Open()).ReadBytes((int)entry.Length);

                    BitmapImage WPFImage = new BitmapImage();
                    using (MemoryStream readStream = new MemoryStream(imageBytes))
                    {
                        WPFImage.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the bitmap stays valid
                        // after the MemoryStream is disposed below.
                        WPFImage.CacheOption = BitmapCacheOption.OnLoad;
                        WPFImage.StreamSource = readStream;
                        WPFImage.EndInit();
                    }
                    return WPFImage;
                }
            }
            catch(System.Exception exc) 
            {// Error while retrieving the image
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.warning, LogDestination.application, "Retrieving the ECG image! >> " + exc.ToString()));
                return null;
            }

        }
    }
}
