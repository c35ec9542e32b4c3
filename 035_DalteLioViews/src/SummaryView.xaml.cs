/*
 * Builds a row-by-row summary of a luminaire's programmed device settings for a WPF view, and
 * turns that summary into a report for printing or export. SummaryViewItem is one row, and its
 * isAccent tag marks it as a plain value, a device title, a section start or end, or a spacer.
 * SummaryViewVM fills its observable list in one of two ways: from report XML decoded by
 * SummaryDataContainer, or straight from a LuminaireDescriptionData. It exposes lazily created
 * commands to refresh, export and print. GenerateDocStructure walks the list in order, so every
 * SectionName row it emits needs a later SectionClose row to end the table it opens. The file also
 * holds two small holders: cache-location strings and recent-file records.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RentaVik.CommonWpf;
using RentaVik.CommonWpf.Views;
using RentaVik.Common;
using OnlineServices;
using System.IO;
using RentaVik.XmlData;
using RentaVik.DocumentGenerator;
using System;
using System.Linq;
using Languages.Resources;

namespace DalteLio.Views
{
    /// <summary>
    /// Only Parameter, Value and LabelDefinition raise PropertyChanged. Count, Feature, Unit and
    /// isAccent are plain auto-properties, so later changes to them are not announced to bindings.
    /// </summary>
    [System.Serializable]
    public class SummaryViewItem : INotifyPropertyChanged
    {
        private string _Parameter;
        private string _Value;
        private string _LabelDefinition;
        /// <summary>
        /// Reference is a public field, not a property; AnalyzeLuminaireSummaryXml fills it from
        /// the value's Ref, and the report builder never reads it.
        /// </summary>
        public string Reference;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Skips raising the event when nothing has subscribed.
        /// </summary>
        private void Notify(string Property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(Property));
            }
        }

        public SummaryViewItem() { }

        /// <summary>
        /// Assigning through the properties runs the notifying setters, but no handler can be
        /// attached yet during construction.
        /// </summary>
        public SummaryViewItem(string count, string feature, string parameter, string value, string unit, string reference, string labelDefinition, SummaryItemAccent isaccent)
        {
            Count = count;
            Feature = feature;
            Parameter = parameter;
            Value = value;
            Unit = unit;
            isAccent = isaccent;
            Reference = reference;
            LabelDefinition = labelDefinition;
        }

        public string Count { get; set; }
        public string Feature { get; set; }

        public string Parameter
        {
            get { return _Parameter; }
            set
            {
                _Parameter = value;
                Notify("Parameter");
            }
        }
        public string Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                Notify("Value");
            }
        }
        public string Unit { get; set; }

        public string LabelDefinition
        {
            get { return _LabelDefinition; }
            set
            {
                _LabelDefinition = value;
                Notify("LabelDefinition");
            }
        }

        /// <summary>
        /// GenerateDocStructure switches on this value to decide whether the row becomes a table
        /// row, a title, a table start or a table end.
        /// </summary>
        public SummaryItemAccent isAccent { get; set; }
    }

    /// <summary>
    /// Interaction logic for SummaryView.xaml
    /// </summary>
    public partial class SummaryView : System.Windows.Controls.UserControl
    {
        public SummaryView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// View model behind the summary view; SummaryItemsList is the single source both for display
    /// and for the generated report.
    /// </summary>
    internal class SummaryViewVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string Property)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(Property));
        }

        /// <summary>
        /// Each command is created on first read and cached, and its setter can replace it; every
        /// action takes no parameter.
        /// </summary>
        private ICommand _SummaryUpdateCommand;
        public ICommand SummaryUpdateCommand
        {
            get
            {
                if (_SummaryUpdateCommand == null)
                {
                    _SummaryUpdateCommand = new EasyCommand((o) =>
                    {
                        UpdateReportFromCloud();
                    });
                }
                return _SummaryUpdateCommand;
            }
            set { _SummaryUpdateCommand = value; }
        }

        private ICommand _SummaryExportCommand;
        public ICommand SummaryExportCommand
        {
            get
            {
                if (_SummaryExportCommand == null)
                {
                    _SummaryExportCommand = new EasyCommand((o) =>
                    {
                        // Builds a fresh document from the current list, then passes it with a
                        // prompt text and the default file name to ReportHelper.Export.
                        ReportHelper.Export(GenerateDocStructure(), LangStrings.wSelectSaveFile, "luminaireSummary.html");
                    });
                }
                return _SummaryExportCommand;
            }
            set { _SummaryExportCommand = value; }
        }

        private ICommand _SummaryPrintCommand;
        public ICommand SummaryPrintCommand
        {
            get
            {
                if (_SummaryPrintCommand == null)
                {
                    _SummaryPrintCommand = new EasyCommand((o) =>
                    {
                        ReportHelper.Print(GenerateDocStructure());
                    });
                }
                return _SummaryPrintCommand;
            }
            set { _SummaryPrintCommand = value; }
        }

        private ICommand _SummaryToggleLabelDefinitionsCmd;
        public ICommand SummaryToggleLabelDefinitionsCmd
        {
            get
            {
                if (_SummaryToggleLabelDefinitionsCmd == null)
                {
                    _SummaryToggleLabelDefinitionsCmd = new EasyCommand((o) =>
                    {
                        ToggleLabelDefinition();
                    });
                }
                return _SummaryToggleLabelDefinitionsCmd;
            }
            set { _SummaryToggleLabelDefinitionsCmd = value; }
        }

        /// <summary>
        /// Every constructor call overwrites this field, so it refers to the most recently created
        /// view model and is null until the first one exists.
        /// </summary>
        public static SummaryViewVM instance = null;
        /// <summary>
        /// The Analyze methods clear and refill this same collection instead of replacing it, so
        /// bound views keep their reference.
        /// </summary>
        public ObservableCollection<SummaryViewItem> SummaryItemsList { get; private set; }

        private const string enabledLabelStr = "Active";
        private const string enabledTrueLabelStr = "Yes";
        private const string enabledFalseLabelStr = "No";

        private bool _LabelDefinitionsActive;
        public bool LabelDefinitionsActive
        {
            get { return _LabelDefinitionsActive; }
            set
            {
                _LabelDefinitionsActive = value;
                Notify("LabelDefinitionsActive");
            }
        }

        /// <summary>
        /// Set by UpdateLuminaireConfiguration and AnalyzeLuminaireConfiguration; read by the
        /// header rows, the device tables in the report and the cloud update.
        /// </summary>
        public LuminaireDescriptionData luminaireDescription = null;

        public SummaryViewVM()
        {
            this.SummaryItemsList = new ObservableCollection<SummaryViewItem>();
            instance = this;
        }

        private void ToggleLabelDefinition()
        {
        }

        /// <summary>
        /// If decoding returns null, the list is left unchanged. Otherwise it is rebuilt as five
        /// header rows, a spacer, and then for each ECG report a title, Basic Code, NAED or GTIN,
        /// spacer and one section block per section.
        /// </summary>
        public void AnalyzeLuminaireSummaryXml(string xmlData)
        {
            SummaryDataContainer sdc = SummaryDataContainer.DecodeReportData(xmlData);
            if (sdc != null)
            {
                SummaryItemsList.Clear();
                // The null-conditional chain with ?? "" gives blank values when no description or
                // metadata is set, so the header rows are always present.
                SummaryItemsList.Add(new SummaryViewItem("", "",
                    "Production File",
                    luminaireDescription?.FilePath ?? "", "", "", "ProductionFile", SummaryItemAccent.None));
                SummaryItemsList.Add(new SummaryViewItem("", "",
                    "Luminaire Name",
                    luminaireDescription?.MetaData?.LuminaireName ?? "", "", "", "Luminaire_Name", SummaryItemAccent.None));
                SummaryItemsList.Add(new SummaryViewItem("", "",
                    "Project/Customer",
                    luminaireDescription?.MetaData?.Customer ?? "", "", "", "Project_Customer", SummaryItemAccent.None));
                SummaryItemsList.Add(new SummaryViewItem("", "",
                    "Order Number",
                    luminaireDescription?.MetaData?.OrderNumber ?? "", "", "", "Order_Code", SummaryItemAccent.None));
                SummaryItemsList.Add(new SummaryViewItem("", "",
                    "Description",
                    luminaireDescription?.MetaData?.Description ?? "", "", "", "Description", SummaryItemAccent.None));
                SummaryItemsList.Add(new SummaryViewItem("", "", "", "", "", "", "", SummaryItemAccent.Empty));
                for (int i = 0; i < sdc.EcgReports.Count; ++i)
                {
                    EcgSummaryData ecgReport = sdc.EcgReports[i];
                    // The device type name goes into Feature and the basic code into Parameter;
                    // the report joins Feature, Parameter and Value with spaces into a level-3
                    // title.
                    SummaryItemsList.Add(new SummaryViewItem("", ecgReport.MetaData?.DeviceTypeName ?? "", ecgReport.MetaData?.BasicCode ?? "", "", "", "", "DeviceTypeName", SummaryItemAccent.EcgTitle));
                    SummaryItemsList.Add(new SummaryViewItem("", "",
                        "Basic Code",
                        ecgReport.MetaData?.BasicCode ?? "", "", "", "BC", SummaryItemAccent.None));
                    // GTIN is preferred; the NAED row is shown only when GTIN is null or empty.
                    if (string.IsNullOrEmpty(ecgReport.MetaData.GTIN))
                    { 
                        SummaryItemsList.Add(new SummaryViewItem("", "",
                            "NAED",
                            ecgReport.MetaData.NAED, "", "", "NAED", SummaryItemAccent.None));
                    }
                    else
                    {
                        SummaryItemsList.Add(new SummaryViewItem("", "",
                            "GTIN",
                            ecgReport.MetaData.GTIN, "", "", "GTIN", SummaryItemAccent.None));
                    }

                    SummaryItemsList.Add(new SummaryViewItem("", "", "", "", "", "", "", SummaryItemAccent.Empty));
                    foreach (SummarySectionData section in ecgReport.Sections)
                    {
                        // When EnabledFlag is null, both strings stay empty and the report title
                        // shows the section name alone. Example: section "Dim Level" enabled gives
                        // Value "Enabled" and label "Dim_Level.Active".
                        string activeString = "";

                        string labelDefinitionName = "";
                        if (section.EnabledFlag != null)
                        {
                            activeString = (section.EnabledFlag.Value) ? "Enabled" : "Disabled";
                            labelDefinitionName = section.Name.Replace(" ", "_") + ".Active";
                        }
                        SummaryItemsList.Add(new SummaryViewItem("", section.Name ?? "", "", activeString, "", "",  labelDefinitionName, SummaryItemAccent.SectionName));
                        if (section.Values != null)
                        foreach (SummaryValueData value in section.Values)
                        {
                            string unitString = "";
                            // The unit is appended after a space unless Utils.StrCmpT reports a
                            // match with "off". For example, value "50" with unit "%" gives "50
                            // %", while a value matching "off" is shown without a unit.
                            if (!Utils.StrCmpT(value.Value, "off"))
                            {
                                unitString = " " + value.Unit;
                            }
                            string valueString = value.Value + unitString;

                            // Section and value names, with spaces turned into underscores, are
                            // joined by a dot; e.g. "Fade Time" in "DALI Settings" gives
                            // "DALI_Settings.Fade_Time".
                            string lblStr = section.Name.Replace(" ", "_") + "." + value.Name.Replace(" ", "_");

                            SummaryItemsList.Add(new SummaryViewItem("", "", value.Name ?? "", valueString, "", value.Ref, lblStr, SummaryItemAccent.None));
                        }
                        // Closes the table that the report opens for this section's SectionName
                        // row.
                        SummaryItemsList.Add(new SummaryViewItem("", "", "","","", "", "", SummaryItemAccent.SectionClose));
                    }
                }
            }
        }

        /// <summary>
        /// Stores the description without touching the list; later header rows, device tables and
        /// the cloud update read it.
        /// </summary>
        public void UpdateLuminaireConfiguration(LuminaireDescriptionData lumDescription)
        {
            this.luminaireDescription = lumDescription;
        }

        /// <summary>
        /// Builds the list directly from the description, per ECG: a title row, a spacer, an
        /// optional DALI section, then one section per reported sub-device instance.
        /// luminaireDescription is dereferenced, so a null argument is not handled here.
        /// </summary>
        public void AnalyzeLuminaireConfiguration(LuminaireDescriptionData lumDescription)
        {
            this.luminaireDescription = lumDescription;
            this.SummaryItemsList.Clear();
            foreach (var ecg in luminaireDescription.ECGDescriptions.ECGDescription)
            {
                // Sets how many instance passes run. A property is listed in pass inst only when
                // GetFormatCount() exceeds inst. For example, with 2 instances, a property whose
                // count is 1 appears only in pass 0.
                int ecgInstances = ecg.GetCurrentOperatingModeInstancesOrMax();

                // Value is "x" plus the multiplicity, e.g. "x2", which the report appends to the
                // device title.
                this.SummaryItemsList.Add(new SummaryViewItem("", ecg.GetDeviceName(), ecg.GetBasicCode(), "x" + ecg.GetEcgMultiplicity(), "", "", "", SummaryItemAccent.EcgTitle));
                this.SummaryItemsList.Add(new SummaryViewItem("", "", "", "", "", "", "", SummaryItemAccent.Empty));

                if (ecg.DALIProperties != null && ecg.DALIProperties.Programming)
                {
                    string ecgInstanceString = "";
                    // The DALI section gets one SectionName row and one SectionClose row around
                    // all instance passes, so every instance's properties share one table.
                    this.SummaryItemsList.Add(new SummaryViewItem("", "DALI Settings" + ecgInstanceString, "", "", "", "", "", SummaryItemAccent.SectionName));
                    for (int inst = 0; inst < ecgInstances; ++inst)
                    {
                        if (ecgInstances > 1)
                        {
                            ecgInstanceString = " - Instance " + inst;
                        }
                        foreach (var prop in ecg.DALIProperties.Properties)
                        {
                            if (prop.HasWriteAccess() && prop.GetFormatCount() > inst)
                            {
                                this.SummaryItemsList.Add(new SummaryViewItem("", "", prop.GetDisaplyName(), prop.GetSetValue(inst).ToString(), "", "", "", SummaryItemAccent.None));
                            }
                        }
                    }
                    this.SummaryItemsList.Add(new SummaryViewItem("", "", "", "", "", "", "", SummaryItemAccent.SectionClose));
                }
                if (ecg.SubDevices != null)
                {
                    string subDevInstString = "";
                    foreach (var sub in ecg.SubDevices.SubDevice)
                    {
                        if (sub.Programming && sub.InReport())
                        {
                            // Each sub-device instance gets its own section. Instances are
                            // numbered from 0, so with two instances the titles read, e.g.,
                            // "Dimming - Instance 0" and "Dimming - Instance 1".
                            for (int inst = 0; inst < ecgInstances; ++inst)
                            {
                                if (ecgInstances > 1)
                                {
                                    subDevInstString = " - Instance " + inst;
                                }
                                string name = sub.PgmName;
                                // The Value is always "Enabled", so the report title becomes e.g.
                                // "Dimming - Instance 0 - Enabled".
                                this.SummaryItemsList.Add(new SummaryViewItem("", name + subDevInstString, "", "Enabled", "", "", "", SummaryItemAccent.SectionName));
                                foreach (var prop in sub.Properties)
                                {
                                    if (prop.HasWriteAccess() && prop.InReport() && prop.GetFormatCount() > inst)
                                    {
                                        this.SummaryItemsList.Add(new SummaryViewItem("", "", prop.GetDisaplyName(), prop.GetSetValue(inst).ToString(), "", "", "", SummaryItemAccent.None));
                                    }
                                }
                                this.SummaryItemsList.Add(new SummaryViewItem("", "", "", "", "", "", "", SummaryItemAccent.SectionClose));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The device table is left out when luminaireDescription is not set. Export and print both rebuild the document
        /// from the current list each time.
        /// </summary>
        private DocGenerator GenerateDocStructure()
        {
            // DocBegin here and DocEnd at the end bracket everything added in between.
            DocGenerator doc = new DocGenerator();
            doc.Add(new DocBegin());
            doc.Add(new DocTitle("ZENBEVIO Production Report", 1));
            doc.Add(new DocTitle("Luminaire Setup", 2));

            #region basic code

            // Counts devices from 1 across all ECG descriptions. The prefix is "ECG" when any
            // programming interface matches "DALI" by Utils.StrCmpT, else "iECG", so the second
            // DALI device's rows read "ECG2 Name" and so on. Each device gets its own table.
            int decsCounter = 0;
            if (luminaireDescription != null) foreach (var item in luminaireDescription.GetEcgDescriptions())
            {
                bool isDaliDevice = item.GetProgrammingInterfaceList().Any(o => Utils.StrCmpT(o, "DALI"));
                string deviceText = isDaliDevice?"ECG":"iECG";
                decsCounter++;
                doc.Add(new DocTableStart());
                doc.Add(new DocTableRow(new string[] { deviceText + decsCounter.ToString()+" Name",  item.GetDeviceName() }));
                doc.Add(new DocTableRow(new string[] { deviceText + decsCounter.ToString() + " Multiplicity",  item.GetEcgMultiplicity().ToString() }));
                doc.Add(new DocTableRow(new string[] { deviceText + decsCounter.ToString() + " EAN",  item.GetGTIN().ToString() }));
                doc.Add(new DocTableRow(new string[] { deviceText + decsCounter.ToString() + " ECG Firmware Version",  item.GetFwMajor().ToString()}));
                doc.Add(new DocTableRow(new string[] { deviceText + decsCounter.ToString() + " ECG Hardware Version",  item.GetHwMajor().ToString()}));
                doc.Add(new DocTableEnd());
            }
            #endregion basic code
            doc.Add(new DocLineBreak());
            doc.Add(new DocTitle("Summary of Programmed Parameters", 2));
            // Rows are processed in list order. Empty rows match no case and add nothing, and None
            // rows become two-cell rows of parameter and value.
            foreach (var item in this.SummaryItemsList)
            {
                switch (item.isAccent)
                {
                    case SummaryItemAccent.None:
                        doc.Add(new DocTableRow(new string[] { item.Parameter, item.Value }));
                        break;
                    case SummaryItemAccent.EcgTitle:
                        doc.Add(new DocTitle(item.Feature+" "+item.Parameter+" "+item.Value, 3));                        
                        break;
                    case SummaryItemAccent.SectionName:
                        // A non-blank Value is added after a dash, e.g. Feature "Dim Level" and
                        // Value "Enabled" give "Dim Level - Enabled"; then a table is opened for
                        // the rows that follow.
                        if(item.Value.Trim().Length>0)
                            doc.Add(new DocTitle(item.Feature+" - "+item.Value, 4));
                        else
                            doc.Add(new DocTitle(item.Feature, 4));
                        doc.Add(new DocTableStart());
                        break;
                    case SummaryItemAccent.SectionClose:
                        doc.Add(new DocTableEnd());
                        break;
                }
            }
            doc.Add(new DocEnd());
            return doc;
        }
        /// <summary>
        /// Both text outputs rebuild the document from the list as it is at call time.
        /// </summary>
        public string GenerateHtml()
        {
            return GenerateDocStructure().GenerateHtml();
        }
        public string GenerateText()
        {
            return GenerateDocStructure().GenerateText();
        }

        /// <summary>
        /// Hands the description's file path to ReportConversionService; without a description,
        /// nothing starts.
        /// </summary>
        private void UpdateReportFromCloud()
        {
            if (luminaireDescription != null)
            {
                ReportConversionService.StartConvertReportTask(luminaireDescription.FilePath);
            }
        }


    }

    // Local folder where online cached files are saved
    internal static class OnlineFileCacheLocation
    {
        /// <summary>
        /// A relative path with backslash separators. DefaultFileIncrement is a composite format
        /// string whose {0} placeholder is filled by string.Format-style formatting.
        /// </summary>
        public static string Path = "Tuner4TRONIC\\RentaVik4\\OnlineCache";
        public static string DefaultFile = "Retrieved.dat";
        public static string DefaultFileIncrement = "Retrieved{0}.dat";
    }

    /// <summary>
    /// Pairs a project name with a file path; the only constructor requires both values.
    /// </summary>
    [Serializable]
    public class RecentFile
    {
        public string Project { get; set; }
        public string Path { get; set; }

        public RecentFile(string project, string path)
        {
            this.Project = project;
            this.Path = path;
        }
    }
}
