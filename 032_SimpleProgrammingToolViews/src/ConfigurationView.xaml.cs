/*
 * Restricts the text boxes to digit input and gives the view model two delegates that report WPF
 * validation errors, one for the current field and one for the password boxes in the visible
 * container.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace SimpleProgrammingTool.Views
{
  public partial class ConfigurationView : UserControl
  {
    public ConfigurationView()
    {
      // The casts below need DataContext to be set, so this call must come first.
      InitializeComponent();
      ((ConfigurationViewVM)DataContext).HasCurrentError = HasCurrentError;
      ((ConfigurationViewVM)DataContext).HasPasswordError = HasPasswordError;
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      // Rejects any input that is not exactly one digit, such as "a" or a multi-character "12".
      if (!((e.Text.Length == 1) && char.IsDigit(e.Text, 0)))
      {
        e.Handled = true;
      }
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Space raises no PreviewTextInput, so it has to be blocked here instead.
      if (e.Key == Key.Space)
      {
        e.Handled = true;
      }
    }

    private bool HasCurrentError()
    {
      return Validation.GetHasError(editCurrent);
    }

    private bool HasPasswordError()
    {
      IEnumerable<TextBox> passwordTexts;
      // Only the password boxes in the visible container are checked; if BorderMskConfig is
      // hidden, the OEM container is checked.
      if (BorderMskConfig.Visibility == Visibility.Visible)
      {
        passwordTexts = LogicalTreeHelper.GetChildren(passwordTextsContainer).OfType<TextBox>();
      }
      else
      {
        passwordTexts = LogicalTreeHelper.GetChildren(passwordTextsContainerOem).OfType<TextBox>();
      }

      return passwordTexts.Any(o => Validation.GetHasError(o));
    }
  }
}
