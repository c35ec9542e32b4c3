/*
 * Converts luminaire, ECG, results and content-type XML to data objects with XmlSerializer and
 * back, and edits or queries luminaire XML directly through XmlDocument. Luminaire configurations
 * are accepted under either a LuminaireDescription or a LuminaireConfiguration root. Encoding
 * always writes LuminaireConfiguration, so a written file reads back through the second root. Most
 * methods swallow parse and I/O errors and return null, while ReadLuminaireInformation lets
 * malformed XML throw. UpdateLuminaireDescriptionOptions is the step
 * selvolix_decoder.UpdateConfigurationOptions calls between decrypting and re-encrypting a
 * configuration.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using RentaVik.XmlData;
using RentaVik.Common;

namespace RentaVik.Importers
{
    public class xml_serial_importer
    {

        private static void FixLuminaireDescription(LuminaireDescriptionData luminaire)
        {
        }

        #region Read files
        /// <summary>
        /// Tries to ready the ECG serial config at the given path and return it as an objet
        /// </summary>
        /// <param name="path">Filepath</param>
        /// <returns>Luminaire description data</returns>
        public static LuminaireDescriptionData open_luminaire_configuration(string path)
        {
            try
            {
                // A missing or unreadable file returns null here, the same result as XML that fits
                // neither root.
                return decode_luminaire_configuration(File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }

        public static LuminaireDescriptionData decode_luminaire_configuration(string xmlText)
        {
            XmlSerializer deserializer;
            StringReader stringReader = new StringReader(xmlText);

            // The root element name is set explicitly because the same class is read under two
            // different root names.
            deserializer = new XmlSerializer(typeof(LuminaireDescriptionData), new XmlRootAttribute()
            {
                ElementName = "LuminaireDescription",
            });

            try
            {
                var result = (LuminaireDescriptionData)deserializer.Deserialize(stringReader);
                FixLuminaireDescription(result);
                return result;
            }
            catch (Exception)
            {
            }

            // A fresh reader is needed because the failed attempt has already consumed the first
            // one.
            stringReader = new StringReader(xmlText);

            deserializer = new XmlSerializer(typeof(LuminaireDescriptionData), new XmlRootAttribute()
            {
                ElementName = "LuminaireConfiguration",
            });

            try
            {
                var result = (LuminaireDescriptionData)deserializer.Deserialize(stringReader);
                FixLuminaireDescription(result);
                return result;
            }
            catch (Exception)
            {
            }
            // Null means the text is not valid XML for this class under either root name.
            return null;
        }

        public static string SearchXmlFile(string path, ulong GTIN, int FwMajor, int HwMajor)
        {
            string[] files;
            try
            {
                // Only the top folder is searched; a missing or inaccessible folder returns null.
                files = Directory.GetFiles(path, "*.xml");
            }
            catch
            {
                return null;
            }
            foreach (string file in files)
            {
                XmlDocument drivers = new XmlDocument();
                // With no resolver, DTDs and external entities the file refers to are not fetched.
                drivers.XmlResolver = null;
                // Files that are not well-formed XML are skipped instead of ending the search.
                try { drivers.LoadXml(File.ReadAllText(file)); } catch { continue; }
                var node = drivers.SelectSingleNode("/ECGDescription/MetaData/GTIN");
                // Values are compared as text, not as numbers, so the stored digits must match
                // exactly: GTIN 12 matches <GTIN>12</GTIN> but not 012, nor a value with
                // surrounding whitespace. GTIN, FW_Major and HW_Major must all match.
                if (node != null && string.Compare(node.InnerText, GTIN.ToString(), true) == 0)
                {
                    node = drivers.SelectSingleNode("/ECGDescription/MetaData/FW_Major");
                    if (node != null && string.Compare(node.InnerText, FwMajor.ToString(), true) == 0)
                    {
                        node = drivers.SelectSingleNode("/ECGDescription/MetaData/HW_Major");
                        if (node != null && string.Compare(node.InnerText, HwMajor.ToString(), true) == 0)
                        {
                            // The first matching file is returned, in whatever order
                            // Directory.GetFiles listed the files.
                            return file;
                        }
                    }
                }
            }

            // Not found!
            return null;
        }

        /// <summary>
        /// Read and decode the ECG configuration from the provided xml file
        /// </summary>
        /// <param name="path">Path of the xml ECG configuration file</param>
        /// <returns>EcgDescriptionData</returns>
        public static EcgDescriptionData open_ECG_configuration(string path)
        {
            try
            {
                return decode_ECG_configuration(File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }

        public static EcgDescriptionData decode_ECG_configuration(string xmlText)
        {
            XmlSerializer deserializer;
            StringReader stringReader = new StringReader(xmlText);

            // Unlike the luminaire decoder, only the ECGDescription root is accepted, with no
            // second attempt.
            deserializer = new XmlSerializer(typeof(EcgDescriptionData), new XmlRootAttribute()
            {
                ElementName = "ECGDescription",
            });

            try
            {
                var result = (EcgDescriptionData)deserializer.Deserialize(stringReader);
                return result;
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static LuminaireResultsData DecodeLuminaireResultXml(string xmlText)
        {
            XmlSerializer deserializer;
            StringReader stringReader = new StringReader(xmlText);

            // No root override is given, so the expected root comes from LuminaireResultsData's
            // own attributes or, failing those, its class name.
            deserializer = new XmlSerializer(typeof(LuminaireResultsData));

            try
            {
                var result = (LuminaireResultsData)deserializer.Deserialize(stringReader);
                return result;
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string EncodeLuminaireResultXml(LuminaireResultsData lrData)
        {
            XmlSerializer serializer;
            Utf8StringWriter stringWriter = new Utf8StringWriter();

            serializer = new XmlSerializer(typeof(LuminaireResultsData));

            try
            {
                serializer.Serialize(stringWriter, lrData);
                return stringWriter.ToString(); ;
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string EncodeEcgConfigurationXml(LuminaireDescriptionData lrData)
        {
            XmlSerializer serializer;
            var strm = new MemoryStream();
            // UTF8Encoding(false) writes no byte-order mark, so the decoded string does not start
            // with an invisible U+FEFF character.
            var sw = new StreamWriter(strm, new UTF8Encoding(false));

            // The root LuminaireConfiguration matches the second root
            // decode_luminaire_configuration tries, so the output reads back with it.
            serializer = new XmlSerializer(typeof(LuminaireDescriptionData), new XmlRootAttribute("LuminaireConfiguration"));

            try
            {
                serializer.Serialize(sw, lrData);
                return Encoding.UTF8.GetString(strm.ToArray());
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string EncodeContentTypes(ContentTypeData data)
        {
            XmlSerializer serializer;
            var strm = new MemoryStream();
            // Uses the same BOM-free encoding as EncodeEcgConfigurationXml, for the same reason.
            var sw = new StreamWriter(strm, new UTF8Encoding(false));

            serializer = new XmlSerializer(typeof(ContentTypeData));

            try
            {
                serializer.Serialize(sw, data);
                return Encoding.UTF8.GetString(strm.ToArray());
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static LuminaireDescriptionMetadata ReadLuminaireInformation(string xmlText)
        {
            XmlDocument luminaire = new XmlDocument();
            luminaire.XmlResolver = null;
            LuminaireDescriptionMetadata luminaireInformation = new LuminaireDescriptionMetadata();

            // Parsing happens outside any try, so malformed XML throws to the caller rather than
            // returning an empty result.
            luminaire.LoadXml(xmlText);

            // The ?? fallback accepts either root name, matching decode_luminaire_configuration.
            XmlNode metadata = luminaire.SelectSingleNode("/LuminaireDescription/MetaData") ?? luminaire.SelectSingleNode("/LuminaireConfiguration/MetaData");
            // Without MetaData, the object comes back with its default field values; each child
            // read below is optional in the same way.
            if (metadata == null)
                return luminaireInformation;

            var node = metadata.SelectSingleNode("LuminaireName");
            if (node != null)
                luminaireInformation.LuminaireName = node.InnerText;

            node = metadata.SelectSingleNode("Description");
            if (node != null)
                luminaireInformation.Description = node.InnerText;

            node = metadata.SelectSingleNode("OrderNumber");
            if (node != null)
                luminaireInformation.OrderNumber = node.InnerText;

            node = metadata.SelectSingleNode("Customer");
            if (node != null)
                luminaireInformation.Customer = node.InnerText;

            node = metadata.SelectSingleNode("LuminaireImage");
            if (node != null)
                luminaireInformation.LuminaireImage = node.InnerText;

            return luminaireInformation;
        }

        #endregion

        #region Update files

        public static string UpdateLuminaireDescriptionOptions(string xmlData, ProgramOptions newOptions)
        {

            XmlDocument luminaire = new XmlDocument();
            luminaire.XmlResolver = null;
            try
            {
                luminaire.LoadXml(xmlData);
                // Either root is accepted; if neither holds MetaData, metaData is null and the
                // next line throws into the catch, which returns null.
                XmlNode metaData = luminaire.SelectSingleNode("/LuminaireDescription/MetaData") ?? luminaire.SelectSingleNode("/LuminaireConfiguration/MetaData");

                var node = metaData.SelectSingleNode("LockSettings");
                // bool.ToString gives True or False, which is lowered to the true/false spelling
                // XML booleans use. Every element here must already exist; a missing one throws,
                // and the whole update returns null.
                node.InnerText = newOptions.LockSettings.ToString().ToLower();

                node = metaData.SelectSingleNode("VerifyParameters");
                node.InnerText = newOptions.VerifyParameters.ToString().ToLower();

                node = metaData.SelectSingleNode("FamilyProgramming");
                node.InnerText = newOptions.FamilyProgramming.ToString().ToLower();

                node = metaData.SelectSingleNode("IsEnableSingleProgramming");
                node.InnerText = newOptions.IsEnableSingleProgramming.ToString().ToLower();

                XmlNode reworkParam = metaData.SelectSingleNode("Rework");
                // Rework must carry both the code and the selected attributes; Attributes returns
                // null for a missing one, so the assignment throws.
                reworkParam.Attributes["code"].Value = newOptions.Rework.code;
                reworkParam.Attributes["selected"].Value = newOptions.Rework.selected.ToString().ToLower();

                using (StringWriter stringWriter = new StringWriter())
                {
                    XmlWriterSettings xmlWriterSettings = new XmlWriterSettings
                    {
                        Encoding = new UTF8Encoding(false),
                        Indent = true,
                        IndentChars = "    ",
                        NewLineChars = Environment.NewLine,
                        NewLineHandling = System.Xml.NewLineHandling.Replace
                    };
                    // Output is indented with four spaces and platform newlines, so the rewritten
                    // text can differ in layout from the input even when no value changed.
                    using (XmlWriter xmlTextWriter = XmlWriter.Create(stringWriter, xmlWriterSettings))
                    {
                        luminaire.WriteTo(xmlTextWriter);
                        // Flushed before the StringBuilder is read, because the XmlWriter buffers
                        // output that would otherwise be missing from the returned string.
                        xmlTextWriter.Flush();
                        return stringWriter.GetStringBuilder().ToString();
                    }
                }
            }
            catch
            {
                // Null covers unparsable or null input and any missing node;
                // UpdateConfigurationOptions then writes nothing.
                return null;
            }
        }

        #endregion
    }

    public enum EcgDatabaseRequestType
    {
        GTIN,
        ModelID,

        // Names 011 uses, and 032's for the same two lookups: a passive (NFC) or DALI read
        // gives a GTIN, an OT serial read a model ID.
        ByGtin = GTIN,
        ByModelId = ModelID,
        PASSIVE = GTIN,
        SERIAL = ModelID,
    }
}
