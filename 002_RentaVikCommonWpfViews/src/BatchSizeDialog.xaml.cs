/*
 * A modal dialog that collects a batch size, an unlimited flag and an optional box setup (a box
 * size times a box count). The caller seeds the form with SetOptions, shows the dialog, and reads
 * BatchSize, BatchBoxSize, IsBatchUnlimited and BoxProgrammingEnabled once DialogResult is true.
 * Values move through the static BatchSizeDialogVM.instance, so a view model must have been
 * constructed before SetOptions or OK runs.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;


namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for BatchSizeDialog.xaml
    /// </summary>
    public partial class BatchSizeDialog : Window
    {
        public int BatchSize { get; set; }
        public bool IsBatchUnlimited { get; set; }
        public bool BoxProgrammingEnabled { get; set; }
        public int BatchBoxSize { get; set; }

        public BatchSizeDialog()
        {
            InitializeComponent();
        }

        public void SetOptions(int BatchSize, bool BoxProgrammingEnable, int BoxSize)
        {
            // A BatchSize of 0 means unlimited. The view model gets 1 as its batch size, the
            // unlimited box is ticked, and the method returns early, so any box settings passed in
            // are not applied.
            if(BatchSize == 0)
            {
                BatchSizeDialogVM.instance.BatchSize = 1;
                IsBatchUnlimited = true;
                chkUnlimited.IsChecked = true;
                return;
            }

            BatchSizeDialogVM.instance.BatchSize = BatchSize;

            // Box programming always starts at one box, so a BoxSize of 50 shows 1 box of 50.
            if(BoxProgrammingEnable)
            {
                BatchSizeDialogVM.instance.CheckBoxProgramming = true;
                BatchSizeDialogVM.instance.BoxSize = BoxSize;
                BatchSizeDialogVM.instance.BoxNumber = 1;
            }
        }

        private void CheckData()
        {
            BatchSize = BatchSizeDialogVM.instance.BatchSize;
            BatchBoxSize = BatchSizeDialogVM.instance.BoxSize;
            // GetValueOrDefault reads an indeterminate (null) checkbox as false.
            IsBatchUnlimited = chkUnlimited.IsChecked.GetValueOrDefault();
            BoxProgrammingEnabled = chkBoxProgramming.IsChecked.GetValueOrDefault();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            bool conditions = false;

            // CheckData runs before validation, so the public properties are refreshed even when
            // the dialog then stays open.
            CheckData();

            // The dialog closes only when the bound text boxes report no validation error. The box
            // fields are checked only when box programming is ticked, and on an error the dialog
            // stays open without a message.
            if(!Validation.GetHasError(txtBatchSize))
            {
                if (chkBoxProgramming.IsChecked.GetValueOrDefault())
                {
                    if(!Validation.GetHasError(txtBoxSize) && !Validation.GetHasError(txtBoxNumber))
                    {
                        conditions = true;
                    }
                }
                else
                {
                    conditions = true;
                }
            }

            if(conditions)
                this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (chkBoxProgramming.IsChecked.GetValueOrDefault())
            {
                // With box programming on, the batch size text is rebuilt from the view model. For
                // example, 3 boxes of 50 gives "150".
                txtBatchSize.Text = (BatchSizeDialogVM.instance.BoxNumber * BatchSizeDialogVM.instance.BoxSize).ToString();
            }
        }
    }
}
