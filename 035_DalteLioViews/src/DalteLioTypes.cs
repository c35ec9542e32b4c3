using System.ComponentModel;

// Types the DalteLio views use and the first commit does not hold, written from their callers.
namespace DalteLio.Views
{
    /// <summary>What the user chose in the SaveReadbackDialog.</summary>
    public enum SaveReadbackAction { None, Open, OpenLocal, Save, Paste, Cancel }

    public enum MonitoringPageViewsEnum { PanelView, TableView }

    public enum SettingsPaneViewsEnum { ProgrammingView, ProtectionView, GeneralView, LabelView }

    /// <summary>How a summary row is drawn.</summary>
    public enum SummaryItemAccent { None, Empty, EcgTitle, SectionName, SectionClose }

    /// <summary>A language the user can pick: its shown name and culture code ("--": the system's).</summary>
    public class LanguageEntry
    {
        public LanguageEntry(string name, string code)
        {
            Name = name;
            Code = code;
        }

        public string Name { get; }
        public string Code { get; }

        public override string ToString() => Name;
    }

    /// <summary>A DALI control gear found by the bus scan, as the search dialog lists it.</summary>
    public class DaliAddressEntry : INotifyPropertyChanged
    {
        public DaliAddressEntry(byte address, string gtin, string fw, string hw, bool isCompatible, byte logicalUnitIndex)
        {
            Address = address;
            Gtin = gtin;
            Fw = fw;
            Hw = hw;
            IsCompatible = isCompatible;
            LogicalUnitIndex = logicalUnitIndex;
        }

        public byte Address { get; }
        public string Gtin { get; }
        public string Fw { get; }
        public string Hw { get; }
        public bool IsCompatible { get; }
        public byte LogicalUnitIndex { get; }

        private bool _IsSelected;
        public bool IsSelected
        {
            get { return _IsSelected; }
            set { _IsSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected")); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
