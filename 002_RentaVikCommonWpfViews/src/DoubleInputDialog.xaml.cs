/*
 * Asks for a number under a caller-supplied title, prompt and unit. OK accepts only text that
 * parses as a double and otherwise outlines the input red; Cancel returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RentaVik.CommonWpf.Views
{
	/// <summary>
	/// Interaction logic for DoubleInputDialog.xaml
	/// </summary>
	public partial class DoubleInputDialog : Window
	{
		public string TextValue;

		public DoubleInputDialog(string title, string text, string unit)
		{
			InitializeComponent();
			Title = title;
			textText.Text = text;
			textUnit.Text = unit;
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			// Commas become dots, so "1,5" and "1.5" both parse under the invariant culture.
			bool ok = double.TryParse(editData.Text.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value);

			if (ok)
			{
				brdError.BorderBrush = Brushes.Transparent;
				// The raw text is kept rather than the parsed value, so any comma remains.
				TextValue = editData.Text;
				DialogResult = true;
			}
			else
				brdError.BorderBrush = Brushes.Red;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
