/*
 * Holds the short-address text used for selective DALI programming and turns it into a set of
 * addresses. OpenEcgSearchDialog builds the accepted ECG identifiers from the luminaire
 * configuration and shows the search dialog. On confirmation, it copies the dialog's selection
 * into editAddressString and keeps the found addresses for GetSearchedAddresses.
 * GetAddressesToProgram parses the text and sets HasTextError when it cannot. ResetControl returns
 * every field to its empty state.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using RentaVik.Common;
using RentaVik.CommonWpf;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace DalteLio.Views
{
    class DaliShortAddressVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Set to the most recently constructed instance.
        /// </summary>
        public static DaliShortAddressVM instance = null;
        private List<int> FoundAddresses;

        public DaliShortAddressVM()
        {
            instance = this;
        }

        private ICommand _OpenSearchDialog;
        public ICommand OpenSearchDialog
        {
            get
            {
                // The search is a DALI Magic feature; other DALI interfaces program selectively
                // without it.
                if (_OpenSearchDialog == null)
                    _OpenSearchDialog = new EasyCommandObjectParameter((object o) => { OpenEcgSearchDialog(); }, o => SettingsPaneVM.instance.GetSelectedProgrammingInterface() is DaliMagicInterface);
                return _OpenSearchDialog;
            }
            set
            {
                _OpenSearchDialog = value;
            }
        }

        private string _editAddressString;
        public string editAddressString
        {
            get
            {
                return _editAddressString;
            }
            set
            {
                _editAddressString = value;
                OnPropertyChanged("editAddressString");
            }
        }

        private bool _HasTextError;
        public bool HasTextError
        {
            get
            {
                return _HasTextError;
            }
            set
            {
                _HasTextError = value;
                OnPropertyChanged("HasTextError");
            }
        }

        private bool _IsSelectiveProgrammingEnable;
        public bool IsSelectiveProgrammingEnable
        {
            get
            {
                return _IsSelectiveProgrammingEnable;
            }
            set
            {
                _IsSelectiveProgrammingEnable = value;
                OnPropertyChanged("IsSelectiveProgrammingEnable");
            }
        }

        private void OpenEcgSearchDialog()
        {
            // Each configured ECG description becomes one identifier of GTIN, firmware major and
            // hardware major; with no descriptions the list stays empty.
            List<EcgIdentification> Compatibled = new List<EcgIdentification>();
            if (ProgrammingPaneVM.instance.LuminaireConfiguration.GetEcgDescriptions() != null)
            {
                foreach (EcgDescriptionData ecg in ProgrammingPaneVM.instance.LuminaireConfiguration.GetEcgDescriptions())
                {
                    Compatibled.Add(new EcgIdentification(ecg.GetGTIN(),
                        ecg.GetFwMajor(), ecg.GetHwMajor()));
                }
            }
            DaliSearchDialog DlgEcgSearch = new DaliSearchDialog(true, Compatibled);

            // ShowDialog returns true only on confirmation. An empty selection keeps the current
            // text, but the found list is taken either way, and cancelling drops it.
            if (DlgEcgSearch.ShowDialog() == true)
            {
                if (!DlgEcgSearch.SelectedAddresses.Equals(string.Empty))
                {
                    this.editAddressString = DlgEcgSearch.SelectedAddresses;
                }
                FoundAddresses = DlgEcgSearch.FoundAddresses;
            }
            else
            {
                FoundAddresses = null;
            }
        }

       /// <summary>
       /// Accepts comma-separated entries, each a single address or a start-end range, all below
       /// 64. For example, "1,5-7,5" gives 1, 5, 6 and 7 once each. Any bad entry, such as "7-5",
       /// "5-5", "64" or "1-2-3", sets HasTextError and returns null. Empty text gives an empty
       /// list. The method expects editAddressString to be set; ResetControl sets it to an empty
       /// string.
       /// </summary>
       public List<byte> GetAddressesToProgram()
       {
            HasTextError = false;
            HashSet<byte> resultSet = new HashSet<byte>();
            string[] addresses = this.editAddressString.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string address in addresses)
            {
                if (address.Contains("-"))
                {
                    string[] range = address.Split(new string[] { "-" }, System.StringSplitOptions.None);
                    if (range.Length != 2)
                    {
                        HasTextError = true;
                        return null;
                    }
                    byte start;
                    byte end;
                    if (System.Byte.TryParse(range[0], out start) && System.Byte.TryParse(range[1], out end)
                        && (start < end) && (start < 64) && (end < 64))
                    {
                        // end is below 64, so the byte counter cannot wrap past 255 and the loop
                        // ends.
                        for (byte value = start; value <= end; value++)
                        {
                            resultSet.Add(value);
                        }
                    }
                    else
                    {
                        HasTextError = true;
                        return null;
                    }
                }
                else
                {
                    byte single;
                    if (System.Byte.TryParse(address, out single) && (single < 64))
                    {
                        resultSet.Add(single);
                    }
                    else
                    {
                        HasTextError = true;
                        return null;
                    }
                }
            }
            // The set removes duplicates; the list follows the set's enumeration order, which need
            // not match the text.
            return resultSet.ToList();
        }

        public List<int> GetSearchedAddresses()
        {
            // Never returns null: a cancelled or never-opened search gives an empty list.
            if (FoundAddresses == null) { return new List<int>(); }
            else {
                return FoundAddresses;
            }
        }

        public void ResetControl()
        {
            IsSelectiveProgrammingEnable = false;
            HasTextError = false;
            editAddressString = "";
            FoundAddresses = null;
        }
    }
}
