/*
 * Dialog that picks the readback target: a DALI short address typed in, or one filled in from a
 * search, or no address at all. On confirm it sets the public fields for the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;

namespace DalteLio.Views
{
	/// <summary>
	/// Interaction logic for ReadbackTypeDialog.xaml
	/// </summary>
	public partial class ReadbackTypeDialog : Window
	{

		/// <summary>
		/// Read these fields only after the dialog returns true. Then address is 0–63 when
		/// useAddress is set, and 255 otherwise.
		/// </summary>
		public bool useAddress;
		public byte address;

		public ReadbackTypeDialog()
		{
			InitializeComponent();
			// The DALI search is offered only on a DALI Magic.
			searchButton.IsEnabled = SettingsPaneVM.instance.GetSelectedProgrammingInterface() is DaliMagicInterface;
		}

		void HasError(bool errorPresent)
		{
			if (errorPresent)
				textBorder.BorderBrush = Brushes.Red;
			else
				textBorder.BorderBrush = Brushes.Transparent;
		}

		private void ReadStart_Click(object sender, RoutedEventArgs e)
		{
			useAddress = checkAddressed.IsChecked.Value;
			if (useAddress)
			{
				// TryParse rejects text that is not a number or is over 255. A value such as 64
				// parses but fails the range check, so the border turns red and the dialog stays
				// open.
				if (byte.TryParse(textAddress.Text, out address))
				{
					if (address < 64)
					{
						HasError(false);
						DialogResult = true;
					}
					else
						HasError(true);
				}
				else
					HasError(true);

			}
			else
			{
				HasError(false);
				address = 255;
				DialogResult = true;
			}
		}

		private void SearchButton_Click(object sender, RoutedEventArgs e)
		{
			DaliSearchDialog searchDialog = new DaliSearchDialog(false, null);
			var result = searchDialog.ShowDialog();
			// Copies the search result only when confirmed and non-empty; it is validated again on
			// read start.
			if (result.Value && !searchDialog.SelectedAddresses.Equals(string.Empty))
			{
				textAddress.Text = searchDialog.SelectedAddresses;
			}
		}
	}
}
