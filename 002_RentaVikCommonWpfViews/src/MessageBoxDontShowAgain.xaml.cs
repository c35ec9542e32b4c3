/*
 * A message box with an optional "don't show again" checkbox. The text may hold one (b)...(/b)
 * span, shown in bold, or, only when no (b) marker is present, one (br)...(/br) span, shown in
 * bold red. Any other text is shown as it is. The window height is estimated from the raw text
 * measured with the WinForms TextRenderer. The static ShowBox helpers open the box modally without
 * the checkbox and return whether OK was pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using System.Drawing;
using System.Windows.Forms;
using Languages.Resources;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for MessageBoxDontShowAgain.xaml
    /// </summary>
    public partial class MessageBoxDontShowAgain : Window
    {
        public bool UseDontShowBox = false;
        /// <summary>
        /// Set only by the OK and Cancel handlers, so read it after the dialog closes.
        /// </summary>
        public bool IsDontshowAgainChecked = false;
        public MessageBoxDontShowAgain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// SImple constructor
        /// </summary>
        public MessageBoxDontShowAgain(string text, Bitmap icon, bool useDontShowBox) : this(text, null, icon, useDontShowBox)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public MessageBoxDontShowAgain(string text, string title, Bitmap icon, bool useDontShowBox)
        {
            InitializeComponent();

            if (!string.IsNullOrWhiteSpace(title))
                this.Title = title;

            UseDontShowBox = useDontShowBox;

            // Markers are matched ignoring case, and only the first opening and the first closing
            // marker are used. If the closing marker is missing or comes before the opening one,
            // the message is left empty.
            if (text.IndexOf("(b)", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                txtMessage.Text = string.Empty;

                int position_start = text.IndexOf("(b)", StringComparison.InvariantCultureIgnoreCase);
                int position_end = text.IndexOf("(/b)", StringComparison.InvariantCultureIgnoreCase);

                if (position_start >= 0 && position_end >= 0 && position_start < position_end)
                {
                    txtMessage.Inlines.Add(new System.Windows.Documents.Run(text.Substring(0, position_start)));
                    // The offsets 3 and 4 are the lengths of "(b)" and "(/b)". For "Press
                    // (b)OK(/b) now", start is 6 and end is 11, so the bold part is 2 characters
                    // from index 9 ("OK") and the tail starts at index 15 (" now").
                    txtMessage.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(text.Substring(position_start + 3, position_end - (position_start + 3)))));
                    txtMessage.Inlines.Add(new System.Windows.Documents.Run(text.Substring(position_end + 4)));
                }
            }
            else if (text.IndexOf("(br)", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                txtMessage.Text = string.Empty;

                int position_start = text.IndexOf("(br)", StringComparison.InvariantCultureIgnoreCase);
                int position_end = text.IndexOf("(/br)", StringComparison.InvariantCultureIgnoreCase);

                if (position_start >= 0 && position_end >= 0 && position_start < position_end)
                {
                    txtMessage.Inlines.Add(new System.Windows.Documents.Run(text.Substring(0, position_start)));
                    // Same split as the bold case, but with marker lengths 4 and 5, and the middle
                    // run is painted red.
                    txtMessage.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(text.Substring(position_start + 4, position_end - (position_start + 4))) { Foreground = System.Windows.Media.Brushes.Red}));
                    txtMessage.Inlines.Add(new System.Windows.Documents.Run(text.Substring(position_end + 5)));
                }
            }
            else
            {
                if (this.txtMessage.Inlines != null)
                {
                    this.txtMessage.Inlines.Clear();
                }
                this.txtMessage.Text = text;
            }

            if (icon != null)
            {
                // The GDI bitmap is turned into a WPF BitmapSource through its HBITMAP handle.
                this.imgIcon.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(icon.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }

            Font currentFont = new Font(txtMessage.FontFamily.Source, (float)txtMessage.FontSize);
            // The text is measured with its markers still in it, using a GDI font built from the
            // TextBlock's family and size.
            int Twidth = TextRenderer.MeasureText(text, currentFont).Width;
            int Theight = TextRenderer.MeasureText(text, currentFont).Height;

            // Each full 340 pixels of measured width adds 15 to the height. For a width of 700 and
            // a height of 16, the result is 130 + 2*15 + 16 = 176, or 156 once the hidden checkbox
            // takes off 20.
            this.Height = 150 - 20 + ((Twidth / 340) * 15) + Theight; // 150, or 130 by removing 20 is a magic number. So basically the window height

            if (!useDontShowBox)
            {
                this.chkDontShow.Visibility = System.Windows.Visibility.Collapsed;

                this.Height = this.Height - 20;
            }
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // The cast assumes the checkbox is not in the indeterminate (null) state.
            this.IsDontshowAgainChecked = (bool)this.chkDontShow.IsChecked;
            this.DialogResult = true;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.IsDontshowAgainChecked = false;
            this.DialogResult = false;
        }

        public static bool ShowBox(string text, Bitmap icon)
        {
            // ShowDialog returns a nullable bool, which is cast here. Closing the window any other
            // way than OK gives false.
            return (bool)new MessageBoxDontShowAgain(text, icon, false).ShowDialog();
        }

        public static bool ShowBox(string text, string title, Bitmap icon)
        {
            return (bool)new MessageBoxDontShowAgain(text, title, icon, false).ShowDialog();
        }
    }
}
