/*
 * A splash window that shows replaceable text, can be centred on a screen point, and closes by
 * setting its dialog result.
 */
using System.Windows;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for TextSplashScreen.xaml
    /// </summary>
    public partial class TextSplashScreen : Window
    {
        public TextSplashScreen()
        {
            InitializeComponent();
        }

        public TextSplashScreen(string sText)
            : this()
        {
            SetText(sText);
        }


        public void SetText(string newText)
        {
            SplashText.Text = newText;
        }

        public void SetPosition(int x, int y)
        {
            // Subtracting half the rendered size puts the window's centre at (x, y); before layout
            // RenderSize is zero, so the top-left corner lands there instead.
            Left = x - this.RenderSize.Width / 2;
            Top = y - this.RenderSize.Height / 2;
        }

        public void CloseSplash()
        {
            // Setting DialogResult closes the window, but only works when it was opened with
            // ShowDialog.
            DialogResult = true;
        }
    }
}
