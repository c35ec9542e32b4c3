/*
 * Reads and rewrites named entries inside zip-format project files, some of them stored as base64
 * text of AES-encrypted content. EncryptText and DecryptText derive the key and IV from the same
 * constant password and salt on every call, so an entry written by one is read back by the other.
 * The Retrieve methods open the archive read-only and return null, after raising OnLog, when an
 * entry is missing or will not decrypt. The Update and Add methods open it in update mode, delete
 * any entry of the same name and write a fresh one, logging errors instead of throwing.
 * UpdateConfigurationOptions ties these to xml_serial_importer to read, edit, re-encrypt and store
 * the luminaire configuration.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using RentaVik.XmlData;
using RentaVik.Common;

namespace RentaVik.Importers
{
    public class selvolix_decoder
    {
        public const string OsrtupLuminaireResultsName = "LuminaireResults.xml";
        public const string OsrtupLuminaireConfigurationName = "LuminaireConfigurationV4.xml";

        /// <summary>
        /// These names are tried in this order before OsrtupLuminaireConfigurationName, both when
        /// reading and when choosing which entry to overwrite, so the newest production name
        /// present wins.
        /// </summary>
        public static readonly string[] OsrtupProductionLuminaireConfigurationNames = {
            "LuminarieProductionV4.xml",
            "LuminarieProductionV3.xml",
            "LuminarieProduction.xml",
        };

        public const string OsrtupProductionLuminaireConfigurationName = "LuminarieProductionV4.xml";
        private const string CryptoPassword = "<crypto-password>";

        /// <summary>
        /// Static, so one subscription receives errors from every call; with no subscriber, the
        /// null-conditional invoke drops the message.
        /// </summary>
        public static event EventHandler<LogEventArgs> OnLog;

        //-------------------- Cryptography stuff ------------------------
        public static string DecryptText(string strData)
        {
            string DecryptTextRes = null;
            // The salt is the ASCII digits of the password's length, so changing the password also
            // changes the salt; EncryptText repeats this derivation exactly and must stay in step
            // with it.
            byte[] arrSalt = Encoding.ASCII.GetBytes(CryptoPassword.Length.ToString());
            byte[] bytValue, bytIV;

            PasswordDeriveBytes objKeyAndIV = new PasswordDeriveBytes(CryptoPassword, arrSalt);
            // Successive GetBytes calls continue one output stream, so the IV is the 16 bytes
            // following the 32-byte key; swapping the two calls would change both values and make
            // existing entries unreadable.
            bytValue = objKeyAndIV.GetBytes(32);
            bytIV = objKeyAndIV.GetBytes(16);

            using (Aes aes = Aes.Create())
            {
                // A 32-byte key selects AES-256; mode and padding stay at the Aes defaults (CBC
                // with PKCS7), which EncryptText relies on as well.
                aes.Key = bytValue;
                aes.IV = bytIV;

                ICryptoTransform objTransform = aes.CreateDecryptor(aes.Key, aes.IV);


                // Input must be base64, or Convert.FromBase64String throws; a wrong key or damaged
                // data throws at the final block inside ReadToEnd. Nothing is caught here, so both
                // reach the caller.
                using (MemoryStream objStream = new MemoryStream(Convert.FromBase64String(strData)))
                {
                    using (CryptoStream objReader = new CryptoStream(objStream, objTransform, CryptoStreamMode.Read))
                    {
                        using (StreamReader objSReader = new StreamReader(objReader))
                        {
                            DecryptTextRes = objSReader.ReadToEnd();
                        }
                    }
                }
            }
            return DecryptTextRes;
        }

        public static string EncryptText(string textInput)
        {
            byte[] arrSalt = Encoding.ASCII.GetBytes(CryptoPassword.Length.ToString());
            PasswordDeriveBytes objKeyAndIV = new PasswordDeriveBytes(CryptoPassword, arrSalt);
            byte[] bytValue = objKeyAndIV.GetBytes(32);
            byte[] bytIV = objKeyAndIV.GetBytes(16);

            byte[] encBytes;
            using (Aes aes = Aes.Create())
            {

                aes.Key = bytValue;
                aes.IV = bytIV;

                ICryptoTransform objTransform = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream objStream = new MemoryStream())
                {

                    using (CryptoStream objWriter = new CryptoStream(objStream, objTransform, CryptoStreamMode.Write))
                    {

                        using (StreamWriter objSWriter = new StreamWriter(objWriter))
                        {
                            objSWriter.Write(textInput);
                        }
                        // Read only after the StreamWriter is disposed: disposal closes the
                        // CryptoStream, which writes the final padded block. MemoryStream.ToArray
                        // still works on the closed stream.
                        encBytes = objStream.ToArray();
                    }
                }
            }
            return Convert.ToBase64String(encBytes);
        }

        //---------------------------------------------------------
        // functions to update the osrtup

        public static string Retrieve_luminaire_configuration(string path)
        {
            string conf;

            // Each miss goes through the catch in RetriedAndDecodedFileFromOsrtup, so every absent
            // name before the one found is also reported to OnLog as an error.
            foreach (var configFile in OsrtupProductionLuminaireConfigurationNames)
            {
                conf = RetriedAndDecodedFileFromOsrtup(path, configFile, true);
                if (conf != null)
                {
                    return conf;
                }
            }
            // Falls back to the non-production name only when none of the production names could
            // be read and decrypted; null means none could.
            conf = RetriedAndDecodedFileFromOsrtup(path, OsrtupLuminaireConfigurationName, true);
            if (conf != null)
            {
                return conf;
            }
            return null;
        }

        public static string Retrieve_Luminaire_results(string path)
        {
            return RetriedAndDecodedFileFromOsrtup(path, OsrtupLuminaireResultsName, true);
        }

        public static string RetriedAndDecodedFileFromOsrtup(string osrtupPath, string fileName, bool decrypt)
        {
            ZipArchive archive = null;
            try
            {
                archive = ZipFile.OpenRead(osrtupPath);
                // GetEntry returns null for an absent entry, so the Open call throws and the catch
                // turns a missing entry into a logged null result, the same as a decryption
                // failure.
                StreamReader reader = new StreamReader(archive.GetEntry(fileName).Open());
                string str = reader.ReadToEnd();
                string output;
                if (decrypt)
                    output = DecryptText(str);
                else
                    output = str;
                // Disposed by hand on both paths because the archive is not held in a using block.
                archive.Dispose();
                return output;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Error, LogDestination.Both, "Error while reading osrtup file! >> " + ex.ToString()));
                if (archive != null)
                {
                    archive.Dispose();
                }
                return null;
            }
        }

        public static void UpdateFileInSelvolix(string osrtupPath, string fileName, string newData)
        {
            try
            {
                using (ZipArchive archive = ZipFile.Open(osrtupPath, ZipArchiveMode.Update))
                {
                    // ZipArchive.CreateEntry does not check for duplicate names, so deleting first
                    // leaves a single entry of this name instead of two; the Update and Add
                    // methods below rely on the same step.
                    archive.GetEntry(fileName)?.Delete();

                    // The text is written as given. Callers that need the entry encrypted pass
                    // encrypted text or use UpdateFileAndEncryptInSelvolix. Changes reach the file
                    // when the archive is disposed.
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(fileName).Open()))
                    {
                        writer.Write(newData);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Error, LogDestination.Both, "Error while updating the selvolix file! >> " + ex.ToString()));
            }
        }

        public static void UpdateFileAndEncryptInSelvolix(string osrtupPath, string fileName, string newData)
        {
            try
            {
                using (ZipArchive archive = ZipFile.Open(osrtupPath, ZipArchiveMode.Update))
                {
                    archive.GetEntry(fileName)?.Delete();
                    ZipArchiveEntry entry = archive.CreateEntry(fileName);

                    string enc;
                    // Stored as base64 ciphertext, so the entry reads back through
                    // RetriedAndDecodedFileFromOsrtup with decrypt set to true.
                    enc = EncryptText(newData);

                    using (StreamWriter writer = new StreamWriter(entry.Open()))
                    {
                        writer.Write(enc);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Error, LogDestination.Both, "Error while updating the selvolix file! >> " + ex.ToString()));
            }
        }

        public static void UpdateLuminaireConfigurationInSelvolix(string osrtupPath, string newData)
        {
            try
            {
                using (ZipArchive archive = ZipFile.Open(osrtupPath, ZipArchiveMode.Update))
                {
                    // Only the first name in this order that already exists is replaced, under the
                    // same name, which is the entry Retrieve_luminaire_configuration reads. If
                    // none exists, the archive is left unchanged.
                    foreach (var name in OsrtupProductionLuminaireConfigurationNames.Concat(new[] { OsrtupLuminaireConfigurationName }))
                    {
                        var file = archive.GetEntry(name);

                        if (file != null)
                        {
                            file?.Delete();

                            var entry = archive.CreateEntry(name);

                            using (StreamWriter writer = new StreamWriter(entry.Open()))
                            {
                                // newData is stored as given; UpdateConfigurationOptions passes it
                                // already encrypted.
                                writer.Write(newData);
                                writer.Flush();
                            }

                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Error, LogDestination.Both, "Error while updating the selvolix file! >> " + ex.ToString()));
            }
        }

        public static void AddExistingFileInSelvolix(string osrtupPath, string fileName, string newFilePath)
        {
            try
            {
                using (ZipArchive archive = ZipFile.Open(osrtupPath, ZipArchiveMode.Update))
                {
                    archive.GetEntry(fileName)?.Delete();
                    // The entry is named fileName inside the archive, whatever the source file at
                    // newFilePath is called.
                    archive.CreateEntryFromFile(newFilePath, fileName);
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Error, LogDestination.Both, "Error while adding file in the selvolix! >> " + ex.ToString()));
            }
        }

        public static void AddByteArrayInSelvolix(string osrtupPath, string fileName, byte[] data)
        {
            try
            {
                using (ZipArchive archive = ZipFile.Open(osrtupPath, ZipArchiveMode.Update))
                {
                    archive.GetEntry(fileName)?.Delete();
                    Stream stream = archive.CreateEntry(fileName).Open();
                    // A null data array makes this throw, which the catch only logs.
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Error, LogDestination.Both, "Error while adding file in the selvolix! >> " + ex.ToString()));
            }
        }

        public static void CreateZipFile(string path)
        {
            try
            {
                // Create mode opens the path as a new file, so an existing file is left untouched
                // and the failure is only logged as a warning; otherwise an empty archive is
                // written on disposal.
                using (ZipFile.Open(path, ZipArchiveMode.Create))
                {
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Warning, LogDestination.Both, "Error while creating the osrtup file! >> " + ex.ToString()));
            }
        }


        public static void UpdateConfigurationOptions(string filePath, ProgramOptions newOptions)
        {
            // Retrieve_luminaire_configuration yields decrypted XML or null. A null makes
            // UpdateLuminaireDescriptionOptions fail to load and return null, so nothing is
            // written. For example, options with LockSettings true end up as
            // <LockSettings>true</LockSettings> in the re-encrypted entry.
            string newData = xml_serial_importer.UpdateLuminaireDescriptionOptions(Retrieve_luminaire_configuration(filePath), newOptions);
            if (newData != null)
            {
                string encryptString = EncryptText(newData);
                if (encryptString != null)
                {
                    // Writes back to whichever configuration entry exists first, in the same order
                    // used to read it.
                    UpdateLuminaireConfigurationInSelvolix(filePath, encryptString);
                }
            }
        }

        public static string RetrieveSummaryData(string filePath)
        {
            // Summary entries are stored unencrypted, so decrypt is false. report.rpt wins when
            // both exist, and a missing report.rpt is logged before report.xml is tried.
            string summaryData = RetriedAndDecodedFileFromOsrtup(filePath, "report.rpt", false);
            if (summaryData == null)
            {
                summaryData = RetriedAndDecodedFileFromOsrtup(filePath, "report.xml", false);
            }
            return summaryData;
        }

        public static void UpdateZipInMemory(MemoryStream stream, string fileName, string newData, bool encrypt = true)
        {
            try
            {
                // leaveOpen true keeps the caller's MemoryStream usable after disposal, which is
                // when the updated archive is written into it. Update mode needs a stream that is
                // readable, writable and seekable.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
                {
                    archive.GetEntry(fileName)?.Delete();

                    ZipArchiveEntry entry = archive.CreateEntry(fileName);

                    if (encrypt)
                    {
                        // With encrypt left at its default of true, the entry holds base64
                        // ciphertext, matching what RetriedAndDecodedFileFromOsrtup reads with
                        // decrypt set.
                        newData = EncryptText(newData);
                    }

                    using (StreamWriter writer = new StreamWriter(entry.Open()))
                    {
                        writer.Write(newData);
                        writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("osrtx_decoder", new LogEventArgs("osrtx_decoder", LogMessageSeverity.Warning, LogDestination.Both, "Error while updating the selvolix file! >> " + ex.ToString()));
            }
        }



        //end-of-class
    }
}
