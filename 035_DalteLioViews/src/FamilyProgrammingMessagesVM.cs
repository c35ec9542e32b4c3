/*
 * Shows a list of family programming messages and exports them to a CSV file. LoadMessages keeps
 * the container and copies its messages into the bound collection. ExportData asks for a file name
 * and writes a header row, then one semicolon-separated row per message from that container. Write
 * failures are reported in a message box.
 */
using System;
using System.Collections.ObjectModel;
using RentaVik.XmlData;
using System.ComponentModel;
using System.Windows.Input;
using RentaVik.CommonWpf;
using System.Windows.Forms;

namespace DalteLio.Views
{
    public class FamilyProgrammingMessagesVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public ObservableCollection<FamilyProgrammingMessages> Messages { get; private set; }

        private ICommand _ExportDataCommand;
        public ICommand ExportDataCommand
        {
            get
            {
                if (_ExportDataCommand == null)
                    _ExportDataCommand = new EasyCommand((object o) => { ExportData(); });
                return _ExportDataCommand;
            }
            set
            {
                _ExportDataCommand = value;
            }
        }

        private FamilyProgrammingMessagesContainer MessageContainer;

        public FamilyProgrammingMessagesVM()
        {
            Messages = new ObservableCollection<FamilyProgrammingMessages>();
        }

        /// <summary>
        /// Replaces the shown messages. The container is kept because ExportData reads from it
        /// rather than from Messages.
        /// </summary>
        public void LoadMessages(FamilyProgrammingMessagesContainer data)
        {
            MessageContainer = data;
            Messages.Clear();
            foreach (FamilyProgrammingMessages Message in data.messages)
            {
                Messages.Add(Message);
            }
        }

        /// <summary>
        /// Fields are joined with semicolons as they stand, in the order type, id, name,
        /// description and related properties, under a matching header row.
        /// </summary>
        private void ExportData()
        {
            SaveFileDialog saveDlg = new SaveFileDialog();
            saveDlg.FileName = "familyreport.csv";
            saveDlg.Filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*";
            if (saveDlg.ShowDialog() == DialogResult.OK)
            {
                string outputCsv = String.Empty;
                outputCsv += "Type";
                outputCsv += ";";
                outputCsv += "MessageId";
                outputCsv += ";";
                outputCsv += "Name";
                outputCsv += ";";
                outputCsv += "Description";
                outputCsv += ";";
                outputCsv += "Related Properties";
                outputCsv += Environment.NewLine;

                foreach (FamilyProgrammingMessages Message in MessageContainer.messages)
                {
                    outputCsv += Message.type.ToString();
                    outputCsv += ";";
                    outputCsv += Message.msgId.ToString();
                    outputCsv += ";";
                    outputCsv += Message.name;
                    outputCsv += ";";
                    outputCsv += Message.description;
                    outputCsv += ";";
                    outputCsv += Message.relatedPropertiesString;
                    outputCsv += Environment.NewLine;
                }

                try
                {
                    // The whole text is built in memory and written in one call, which overwrites
                    // an existing file of that name.
                    System.IO.File.WriteAllText(saveDlg.FileName, outputCsv);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message, Languages.Resources.LangStrings.dTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
