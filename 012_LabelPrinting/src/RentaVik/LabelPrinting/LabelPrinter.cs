/*
 * Turns per-ECG summary data into label output for a luminaire, either as CSV files in a spooling
 * folder or as a filled-in Zebra template sent to a named printer. PrintLabelDataToCsvFile picks
 * the path by printer type. The CSV path writes a header row and a value row per ECG report. The
 * Zebra path reads the template, merges active reference values into the summary, builds a tag
 * dictionary keyed by basic code with GenerateLabelDefinitionValues, replaces {Tag} placeholders
 * and hands the text to the Zebra helper. CleanLabelCsvFiles removes the files the CSV path
 * writes, and file and printing errors are caught and passed to the static Log callback instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RentaVik.Common;
using RentaVik.ResultsManager;
using RentaVik.XmlData;

namespace RentaVik.LabelPrinting
{
    /// <summary>
    /// The class has no instance state; Log is its only settable static field and is shared by
    /// every caller.
    /// </summary>
    public static class LabelPrinter
    {
        #region Constants
        /// <summary>
        /// Literal string for the Enabled status of the function block.
        /// </summary>
        private const string enabledLabelStr = "Active";
        /// <summary>
        /// Literal string for the Enabled true status of the function block.
        /// </summary>
        private const string enabledTrueLabelStr = "Yes";
        /// <summary>
        /// Literal string for the Enabled false status of the function block.
        /// </summary>
        private const string enabledFalseLabelStr = "No";
        /// <summary>
        /// The active references connected to the Summary data entries.
        /// </summary>
        private readonly static Dictionary<string, string> ActiveRefToSummaryRef = new Dictionary<string, string> 
        {
            { "Identification Number", "inf.oemid"                                      },
            { "Year", ":LuminaireYearOfManufacture"                                     },
            { "Week", ":LuminaireWeekOfManufacture"                                     }
        };
        #endregion

        /// <summary>
        /// Optional sink for error text; while it is null every Log?.Invoke below does nothing, so
        /// failures pass silently.
        /// </summary>
        public static Action<string> Log = null;

        /// <summary>
        /// Cleans up all the labels based on the printer type.
        /// </summary>
        /// <param name="printerType"></param>
        /// <param name="spoolingFolderPath"></param>
        public static void CleanLabelCsvFiles(PrinterTypeEnum printerType, string spoolingFolderPath)
        {
            // Only NoPrint leaves files behind. ZebraPrint sends straight to the printer and
            // writes nothing here, so it and every other type fall through to default and do
            // nothing.
            switch (printerType)
            {
                case PrinterTypeEnum.NoPrint:
                    {
                        NoPrinterCleanLabelCsv(spoolingFolderPath);
                        break;
                    }

                default:
                    break;
            }
        }

        /// <summary>
        /// Cleans the Label Csv files
        /// </summary>
        /// <param name="spoolingFolderPath"></param>
        private static void NoPrinterCleanLabelCsv(string spoolingFolderPath)
        {
            // The single-label name is deleted first. The loop below covers Output1.csv to
            // Output20.csv, the names CreateDataLabelCsv uses for a box index or for several ECG
            // reports; numbered files above 20 are left in place.
            string labelFile = Path.Combine(spoolingFolderPath, "Output.csv");

            try
            {
                if (File.Exists(labelFile))
                {
                    File.Delete(labelFile);
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("Error while deleting the csv file! >> " + ex.ToString());
            }

            for (int i = 1; i <= 20; i++)
            {
                labelFile = Path.Combine(spoolingFolderPath, "Output" + i.ToString() + ".csv");
                
                // Each delete has its own try, so a file that cannot be removed is logged and the
                // remaining numbers are still tried.
                try
                {
                    if (File.Exists(labelFile))
                    {
                        File.Delete(labelFile);
                    }
                }
                catch (Exception ex)
                {
                    Log?.Invoke("Error while deleting the csv file! >> " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Prints the label data to csv file, based on the printer type.
        /// </summary>
        /// <param name="summaryData"></param>
        /// <param name="printerType"></param>
        /// <param name="spoolingFolderPath"></param>
        /// <param name="labelDefinitionFile"></param>
        public static void PrintLabelDataToCsvFile(SummaryDataContainer summaryData,
                                                   ProgrammedEcgResult resultData,
                                                   LuminaireDescriptionData luminaireConfiguration,
                                                   PrinterTypeEnum printerType, string spoolingFolderPath, string labelDefinitionFile, 
                                                   string printerName, int ecgIndexInTheBox)
        {
            // NoPrint writes CSV files into spoolingFolderPath, ZebraPrint fills the template
            // named by labelDefinitionFile and prints to printerName, and any other type does
            // nothing. Each branch ignores the parameters that only the other one uses.
            switch (printerType)
            {
                case PrinterTypeEnum.NoPrint:
                    {
                        CreateDataLabelCsv(summaryData, resultData, luminaireConfiguration, spoolingFolderPath, labelDefinitionFile, ecgIndexInTheBox);
                        break;
                    }
                case PrinterTypeEnum.ZebraPrint:
                    {
                        CreateZebraLabel(summaryData, resultData, luminaireConfiguration, labelDefinitionFile, printerName, ecgIndexInTheBox);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Create the label data csv file.
        /// </summary>
        /// <param name="summaryData"></param>
        /// <param name="spoolingFolderPath"></param>
        /// <param name="labelDefinitionFile"></param>
        private static void CreateDataLabelCsv(SummaryDataContainer summaryData, 
                                               ProgrammedEcgResult resultEcgData,
                                               LuminaireDescriptionData luminaireConfiguration,
                                               string spoolingFolderPath, string labelDefinitionFile, int ecgIndexInTheBox)
        {
            // Index 0 gives Output.csv and any other index n gives Outputn.csv, so 3 gives
            // Output3.csv. This name is only kept when there is a single report; with several, it
            // is replaced per report further down.
            string labelFile = ecgIndexInTheBox == 0 ?  Path.Combine(spoolingFolderPath, "Output.csv") : Path.Combine(spoolingFolderPath, "Output" + ecgIndexInTheBox.ToString() + ".csv");

            // 1-based count of reports written so far, used for the file name when there is more
            // than one report.
            int index = 1;
            // With null summary data nothing is written and existing files are left untouched.
            if (summaryData != null)
            {
                StringBuilder labelBuilder = new StringBuilder();
                // Each ECG report gets one file with two lines: a header row of column names and a
                // value row under it. Both rows must add their columns under the same conditions
                // and in the same order, or values end up under the wrong headings.
                foreach (var ecgData in summaryData.EcgReports)
                {
                    labelBuilder.Clear();
                    // "@label" heads the first column; its cell in the value row is
                    // labelDefinitionFile, or empty when none is given.
                    labelBuilder.Append("@label,");

                    // Any ECG with the OSR-SER interface switches the whole luminaire to GTIN/NAED
                    if (luminaireConfiguration.ECGDescriptions.ECGDescription.Any(x => x.GetProgrammingInterfaceList().Exists(o => Utils.StrCmp(o, "OSR-SER"))))
                    {
                        // The check runs over every ECG description of the luminaire, not only the
                        // one behind this report, so all rows of one luminaire get the same
                        // heading.
                        labelBuilder.Append("GTIN/NAED,");
                    }
                    else
                    {
                        labelBuilder.Append("GTIN,");
                    }
                    labelBuilder.Append("BC,");
                    labelBuilder.Append("Serial Number,");
                    // Optional columns appear only when their source is non-null; the value row
                    // repeats exactly these checks in the same order.
                    if (luminaireConfiguration.FilePath != null)
                    {
                        labelBuilder.Append("Production File,");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.LuminaireName != null)
                    {
                        labelBuilder.Append("Luminaire Name,");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.OrderNumber != null)
                    {
                        labelBuilder.Append("Order Code,");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.Customer != null)
                    {
                        labelBuilder.Append("Customer/Project,");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.Description != null)
                    {
                        labelBuilder.Append("Description,");
                    }


                    // A section with an enabled flag gives a "<Section>.Active" column, then one
                    // "<Section>.<Value>" column per value, with spaces turned into underscores;
                    // section "Output Current" with value "Max Level" gives
                    // Output_Current.Max_Level.
                    foreach (var entry in ecgData.Sections)
                    {
                        if (entry.EnabledFlag != null)
                        {
                            labelBuilder.Append(entry.Name.Replace(" ", "_") + ".Active" + ",");
                        }

                        if (entry.Values != null)
                        foreach (var subEntry in entry.Values)
                        {
                            labelBuilder.Append(entry.Name.Replace(" ", "_") + "." + subEntry.Name.Replace(" ", "_") + ",");
                        }
                    }

                    // Every appended column ends with a comma, so the last one is trimmed to avoid
                    // an empty trailing column.
                    if (labelBuilder.ToString().EndsWith(","))
                    {
                        labelBuilder.Remove(labelBuilder.Length - 1, 1);
                    }

                    labelBuilder.AppendLine();

                    // A null or empty definition leaves the first cell empty, and the comma that
                    // follows still keeps the columns aligned.
                    if (!string.IsNullOrEmpty(labelDefinitionFile))
                    {
                        labelBuilder.Append(labelDefinitionFile);
                    }

                    // Free text (file path, name, order code, customer, description) is quoted
                    // when it holds a comma, a quote or a line break, so the row keeps its columns.
                    labelBuilder.Append(",");
                    // Any ECG with the OSR-SER interface switches the whole luminaire to GTIN/NAED
                    if (luminaireConfiguration.ECGDescriptions.ECGDescription.Any(x => x.GetProgrammingInterfaceList().Exists(o => Utils.StrCmp(o, "OSR-SER"))))
                    {
                        // The value comes from this report's metadata; the heading was chosen by
                        // the same luminaire-wide OSR-SER check.
                        labelBuilder.Append(ecgData.MetaData.NAED + ",");
                    }
                    else
                    {
                        labelBuilder.Append(ecgData.MetaData.GTIN + ",");
                    }

                    labelBuilder.Append(ecgData.MetaData.BasicCode + ",");
                    // The serial number comes from resultEcgData, so every report's row in one
                    // call carries the same SN.
                    labelBuilder.Append(resultEcgData.SN + ",");


                    // These checks mirror the header row one for one; free text passes through
                    // CsvValue so an embedded comma does not split it into two columns.
                    if (luminaireConfiguration.FilePath != null)
                    {
                        labelBuilder.Append(CsvValue(luminaireConfiguration.FilePath) + ",");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.LuminaireName != null)
                    {
                        labelBuilder.Append(CsvValue(luminaireConfiguration.MetaData.LuminaireName) + ",");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.OrderNumber != null)
                    {
                        labelBuilder.Append(CsvValue(luminaireConfiguration.MetaData.OrderNumber) + ",");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.Customer != null)
                    {
                        labelBuilder.Append(CsvValue(luminaireConfiguration.MetaData.Customer) + ",");
                    }
                    if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.Description != null)
                    {
                        labelBuilder.Append(CsvValue(luminaireConfiguration.MetaData.Description) + ",");
                    }

                    // Values follow the header loop: "Yes" or "No" for each enabled flag, then
                    // each value with a space and its unit unless Utils.StrCmpT matches it with
                    // "off". So "350" with unit "mA" gives "350 mA" and "off" stays "off". Section
                    // values are not passed through CsvValue.
                    foreach (var entry in ecgData.Sections)
                    {
                        if (entry.EnabledFlag != null)
                        {
                            labelBuilder.Append((entry.EnabledFlag.Value == true ? enabledTrueLabelStr : enabledFalseLabelStr) + ",");
                        }

                        if (entry.Values != null)
                        foreach (var subEntry in entry.Values)
                        {
                            string unit = "";
                            if (!Utils.StrCmpT(subEntry.Value, "off"))
                            {
                                unit = " " + subEntry.Unit;
                            }
                            labelBuilder.Append(subEntry.Value + unit + ",");
                        }
                    }

                    if (labelBuilder.ToString().EndsWith(","))
                    {
                        labelBuilder.Remove(labelBuilder.Length - 1, 1);
                    }

                    // Example: with no file path, no metadata and one enabled section "Dim"
                    // holding "Level" = "50" with unit "%", the rows are "@label,GTIN,BC,Serial
                    // Number,Dim.Active,Dim.Level" and "<definition>,<gtin>,<bc>,<sn>,Yes,50 %".
                    labelBuilder.AppendLine();

                    // With several reports each goes to Output1.csv, Output2.csv and so on in
                    // report order, and ecgIndexInTheBox has no effect. A single report keeps the
                    // name chosen from ecgIndexInTheBox.
                    if (summaryData.EcgReports.Count > 1)
                    {
                        labelFile = Path.Combine(spoolingFolderPath, "Output" + index.ToString() + ".csv");
                    }

                    // A file of the same name is overwritten. A failed write is logged and the
                    // loop moves on to the next report.
                    try
                    {
                        File.WriteAllText(labelFile, labelBuilder.ToString());
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke("Error while writing the csv file! >> " + ex.ToString());
                    }

                    index++;
                }
            }
        }

        /// <summary>
        /// A CSV value: quoted, with its quotes doubled, when it holds a comma, a quote or a line
        /// break; otherwise as it is.
        /// </summary>
        private static string CsvValue(string value)
        {
            // An input of A,B comes back as A,B wrapped in double quotes, and any quote inside is
            // doubled before wrapping. Every caller checks for null first, since a null value here
            // would throw.
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Create and send the Zebra .ZPL file.
        /// </summary>
        /// <param name="summaryData"></param>
        /// <param name="resultData"></param>
        /// <param name="luminaireConfiguration"></param>
        /// <param name="labelDefinitionFile"></param>
        /// <param name="printerName"></param>
        /// <param name="ecgIndexInTheBox"></param>
        private static void CreateZebraLabel(SummaryDataContainer summaryData, 
                                             ProgrammedEcgResult resultEcgData,
                                             LuminaireDescriptionData luminaireConfiguration, 
                                             string labelDefinitionFile, string printerName, int ecgIndexInTheBox)
        {
            // The steps run in order, each in its own try: read the template, merge active
            // reference values into summaryData, build the tag dictionary, substitute tags, print.
            // A failure in any of the first four is logged and the method returns without
            // printing.
            string fileContent;

            try
            {
                fileContent = File.ReadAllText(labelDefinitionFile);
            }
            catch (Exception ex)
            {
                Log?.Invoke("Can't open the label definition file! " + ex.ToString());
                return;
            }

            #region Update Summary Data with Active Reference Data

            // summaryData is changed in place, so the merged values appear in the dictionary built
            // next and stay in the caller's container afterwards.
            try
            {
                // if it's programmed, append the active reference values to the summary data
                if (resultEcgData.ProgrammedDescription != null && resultEcgData.ProgrammedDescription.HasActiveRef())
                {
                    var activeRefData = resultEcgData.ProgrammedDescription.GetActiveRefFormatValues();

                    foreach (var kvp in activeRefData)
                    {
                        // Keys from GetActiveRefFormatValues that are not in ActiveRefToSummaryRef
                        // are ignored; mapped ones are written under the summary reference name
                        // the map gives.
                        if (ActiveRefToSummaryRef.ContainsKey(kvp.Key))
                        {
                            summaryData.UpdateRefValue(ActiveRefToSummaryRef[kvp.Key], kvp.Value);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log?.Invoke($"Cannot generate the label definitions! >> " + ex.ToString());
                return;
            }

            #endregion

            #region Generate label values

            Dictionary<string, Dictionary<string, string>> valueDictionary;
            try
            {
                // The result's keys are "General" plus one basic code per ECG report, each mapping
                // tag names to their text.
                valueDictionary = GenerateLabelDefinitionValues(summaryData, luminaireConfiguration);
            }
            catch (Exception ex)
            {
                Log?.Invoke($"Cannot generate the label definitions! >> " + ex.ToString());
                return;
            }

            #endregion

            try
            {
                // EcgBC is trimmed only for the lookup; the untrimmed value is what gets written
                // into the BC tag below.
                string bc = resultEcgData.EcgBC.Trim();
                // selection of the label to print based on BC[example 0]
                string ecgRefToUse = "----";
                // An exact basic-code match wins. With three or more keys and no match,
                // ecgRefToUse stays "----", no tag is replaced, and the template is still sent
                // with its placeholders as they are.
                if (valueDictionary.ContainsKey(bc))
                {
                    ecgRefToUse = bc;
                }
                else
                {
                    // If the BC wasn't found in the dictionary, we are trying to select the good print value
                    if (valueDictionary.Count == 2)
                    {
                        // We probably have 2 BCs in our BC dictionary. That means that one of them is the general dictionary! Find this
                        ecgRefToUse = valueDictionary.Keys.Where(x => x != "General").FirstOrDefault();
                        if (ecgRefToUse == null)
                        {
                            ecgRefToUse = "----";
                        }
                        else
                        {
                            // Two keys means "General" plus one ECG, so that ECG's entry is used
                            // even though its basic code differs. Keys "General" and "ABC" with
                            // EcgBC "XYZ" select "ABC", and its BC and GTIN tags are then
                            // overwritten with the result's own values.
                            if (valueDictionary[ecgRefToUse].ContainsKey("BC"))
                            {
                                valueDictionary[ecgRefToUse]["BC"] = resultEcgData.EcgBC;
                                // Set through the indexer, so GTIN is added even when this entry
                                // held NAED instead.
                                valueDictionary[ecgRefToUse]["GTIN"] = resultEcgData.GTIN.ToString();
                            }
                        }
                    }
                }

                // if we have the ecgRefToUse in the label definitions keys
                if (valueDictionary.ContainsKey(ecgRefToUse))
                {
                    // The serial number is added only to the chosen entry and is filled through a
                    // {Serial_Number} placeholder.
                    valueDictionary[ecgRefToUse].Add("Serial_Number", resultEcgData.SN);
                    // replace each label value (example {BC}) in the label file with it's value from the dictionary.
                    foreach (Match m in Regex.Matches(fileContent, @"\{([^\{\}]+)\}"))
                    {
                        // The matches are taken from the template as it was read, so replacing
                        // text inside the loop does not change which tags are visited. Replace
                        // swaps every occurrence, so a repeated tag is filled on its first match
                        // and later matches find nothing left to change. m.Value keeps the braces
                        // and is the text that gets replaced; the next line strips them to get the
                        // dictionary key, so "{BC}" gives "BC".
                        string tagWithoutBraces = m.Value;
                        string tagWithBraces = m.Value.Replace("{", "").Replace("}", "");

                        // The chosen ECG entry is searched first, then General; a tag found in
                        // neither stays in the output with its braces.
                        if (valueDictionary[ecgRefToUse].ContainsKey(tagWithBraces))
                        {
                            fileContent = fileContent.Replace(tagWithoutBraces, valueDictionary[ecgRefToUse][tagWithBraces]);
                        }
                        else
                        {
                            // If we didn't find the label with the tag in the proper BC, we are trying to find it in the General dictionary!
                            if (valueDictionary["General"].ContainsKey(tagWithBraces))
                            {
                                fileContent = fileContent.Replace(tagWithoutBraces, valueDictionary["General"][tagWithBraces]);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log?.Invoke($"Cannot generate the printing file! >> " + ex.ToString());
                return;
            }

            #region Printing

            try
            {
                // The text goes through the ANSI conversion and RAW winspool path in Zebra; only
                // exceptions reach Log here, while the returned Win32 error code is not used.
                global::LabelPrinting.Zebra.SendStringToPrinter(printerName, fileContent);
            }
            catch(Exception ex)
            {
                Log?.Invoke($"Error while printing! >> " + ex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// Prepares the label definition data" for the label template
        /// </summary>
        /// <param name="summaryData"></param>
        /// <returns></returns>
        public static Dictionary<string, Dictionary<string, string>> GenerateLabelDefinitionValues(SummaryDataContainer summaryData, LuminaireDescriptionData luminaireDescription)
        {
            Dictionary<string, Dictionary<string, string>> valueDictionary = new Dictionary<string, Dictionary<string, string>>();

            // Null summary data gives an empty dictionary with no General entry.
            if (summaryData == null)
            {
                return valueDictionary;
            }

            // General holds the luminaire-wide tags. A missing description or metadata field
            // becomes an empty string, so these five tags exist whenever summary data does.
            valueDictionary.Add("General", new Dictionary<string, string>());

            valueDictionary["General"].Add("ProductionFile", luminaireDescription?.FilePath ?? "");
            valueDictionary["General"].Add("Luminaire_Name", luminaireDescription?.MetaData?.LuminaireName ?? "");
            valueDictionary["General"].Add("Project_Customer", luminaireDescription?.MetaData?.Customer ?? "");
            valueDictionary["General"].Add("Order_Code", luminaireDescription?.MetaData?.OrderNumber ?? "");
            valueDictionary["General"].Add("Description", luminaireDescription?.MetaData?.Description ?? "");

            for (int i = 0; i < summaryData.EcgReports.Count; i++)
            {
                var ecgData = summaryData.EcgReports[i];
                // The basic code is the key, so two reports with the same basic code make Add
                // throw; CreateZebraLabel catches this and logs it before anything is printed.
                valueDictionary.Add(ecgData.MetaData.BasicCode, new Dictionary<string, string>());
                valueDictionary[ecgData.MetaData.BasicCode].Add("DeviceTypeName", ecgData.MetaData?.DeviceTypeName ?? "");
                valueDictionary[ecgData.MetaData.BasicCode].Add("BC", ecgData.MetaData?.BasicCode ?? "");
                // Only one of GTIN and NAED is stored: NAED when GTIN is null or empty, otherwise
                // GTIN.
                if (String.IsNullOrEmpty(ecgData.MetaData.GTIN))
                {
                    valueDictionary[ecgData.MetaData.BasicCode].Add("NAED", ecgData.MetaData.NAED);
                }
                else
                {
                    valueDictionary[ecgData.MetaData.BasicCode].Add("GTIN", ecgData.MetaData.GTIN);
                }

                foreach (var section in ecgData.Sections)
                {
                    // A section without values adds nothing, not even its Active tag, unlike the
                    // CSV rows, which write the Active column either way.
                    if (section.Values != null)
                    {
                        string sectionStatus = "";
                        string sectionTag = "";
                        if (section.EnabledFlag != null)
                        {
                            // The tag text here is "Enabled" or "Disabled", not the "Yes" or "No"
                            // used in the CSV rows and in CreateAvailableDataDefinitions.
                            sectionStatus = (bool)section.EnabledFlag ? "Enabled" : "Disabled";
                            sectionTag = section.Name.Replace(" ", "_") + ".Active";
                        }

                        if (!String.IsNullOrEmpty(sectionTag))
                        {
                            valueDictionary[ecgData.MetaData.BasicCode].Add(sectionTag, sectionStatus);
                        }
                        
                        foreach (var value in section.Values)
                        {
                            string unit = "";
                            // Same unit rule as the CSV rows: a value that does not match "off"
                            // gets a space and its unit, so a null unit leaves a trailing space.
                            if (!Utils.StrCmpT(value.Value, "off"))
                            {
                                unit = " " + value.Unit;
                            }

                            string realValue = value.Value + unit;
                            // The tag has the form Section.Value with spaces turned into
                            // underscores, matching template placeholders; "Output Current" and
                            // "Max Level" fill {Output_Current.Max_Level}.
                            string fileTag = section.Name.Replace(" ", "_") + "." + value.Name.Replace(" ", "_");
                            valueDictionary[ecgData.MetaData.BasicCode].Add(fileTag, realValue);
                        }
                    }
                }
            }

            return valueDictionary;
        }

        /// <summary>
        /// Prepares the label definition data" for the label definition
        /// </summary>
        /// <param name="luminaireConfiguration"></param>
        /// <returns></returns>
        public static List<(string, string)> CreateGeneralLabelDefinition(LuminaireDescriptionData luminaireConfiguration)
        {
            // The pairs are built from the luminaire configuration alone, without programming
            // results, so Serial Number always gets the placeholder "--".
            List<(string, string)> labels = new List<(string, string)>();
            string prefix = "";
            int ecgIndex = 1;
            foreach (var ecgConfiguration in luminaireConfiguration.GetEcgDescriptions())
            {
                // With more than one ECG description the labels get ECG1:, ECG2: and so on in
                // description order, giving "ECG1:BC" and "ECG2:BC"; a single ECG gets no prefix.
                if (luminaireConfiguration.GetEcgDescriptions().Count > 1)
                {
                    prefix = $"ECG{ecgIndex}:";
                    ecgIndex++;
                }
                else
                {
                    prefix = "";
                }

                // Any ECG with the OSR-SER interface switches the whole luminaire to GTIN/NAED
                if (luminaireConfiguration.ECGDescriptions.ECGDescription.Any(x => x.GetProgrammingInterfaceList().Exists(o => Utils.StrCmp(o, "OSR-SER"))))
                {
                    // As in the CSV rows, one OSR-SER interface on any ECG of the luminaire picks
                    // NAED for every ECG.
                    labels.Add((prefix + "GTIN/NAED",        ecgConfiguration.MetaData.NAED.ToString()));
                }
                else
                {
                    labels.Add((prefix + "GTIN",        ecgConfiguration.MetaData.GTIN.ToString()));
                }
                labels.Add((prefix + "BC",             ecgConfiguration.MetaData.BasicCode));
                labels.Add((prefix + "Serial Number",  "--"));

                // The luminaire-wide fields are repeated under each ECG's prefix, and each is
                // added only when non-null.
                if (luminaireConfiguration.FilePath != null)
                {
                    labels.Add((prefix + "Production File",           luminaireConfiguration.FilePath));
                }
                if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.LuminaireName != null)
                {
                    labels.Add((prefix + "Luminaire Name",            luminaireConfiguration.MetaData.LuminaireName));
                }
                if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.OrderNumber != null)
                {
                    labels.Add((prefix + "Order Code",                luminaireConfiguration.MetaData.OrderNumber));
                }
                if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.Customer != null)
                {
                    labels.Add((prefix + "Customer/Project",          luminaireConfiguration.MetaData.Customer));
                }
                if (luminaireConfiguration.MetaData != null && luminaireConfiguration.MetaData.Description != null)
                {
                    labels.Add((prefix + "Description",               luminaireConfiguration.MetaData.Description));
                }
            }

            return labels;
        }

        /// <summary>
        /// Prepares the summary data" for the label definition
        /// </summary>
        /// <param name="summaryData"></param>
        /// <returns></returns>
        public static List<(string, string)> CreateAvailableDataDefinitions(SummaryDataContainer summaryData)
        {
            // The pairs name each summary value the way template tags are named. When there is
            // more than one report, the name is prefixed with the report's basic code and a colon.
            List<(string, string)> summaryLabels = new List<(string, string)>();
            string prefix = "";
            for (int i = 0; i < summaryData.EcgReports.Count; i++)
            {
                var ecgData = summaryData.EcgReports[i];
                if (summaryData.EcgReports.Count > 1)
                {
                    prefix = summaryData.EcgReports[i].MetaData.BasicCode + ":";
                }
                else
                {
                    prefix = "";
                }

                foreach (var section in ecgData.Sections)
                {
                    if (section.EnabledFlag != null)
                    {
                        // Enabled flags show as "Yes" or "No", and the Active entry is added even
                        // for sections without values.
                        summaryLabels.Add((prefix + section.Name.Replace(" ", "_") + ".Active", section.EnabledFlag.Value ? enabledTrueLabelStr : enabledFalseLabelStr));
                    }

                    if (section.Values != null)
                    foreach (var value in section.Values)
                    {
                        string unit = "";
                        // The space is always added: "350" with unit "mA" gives "350 mA", an "off"
                        // value gives "off " with a trailing space, and a null unit gives a
                        // trailing space too.
                        if (!Utils.StrCmpT(value.Value, "off"))
                        {
                            unit = value.Unit ?? "";
                        }
                        summaryLabels.Add((prefix + section.Name.Replace(" ", "_") + "." + value.Name.Replace(" ", "_"), value.Value + " " + unit ));
                    }
                }
            }

            return summaryLabels;
        }
    }
}
