using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Languages.Resources;

namespace RentaVik.CommonWpf
{
    /// <summary>
    /// Small helpers shared by the WPF programs.
    /// </summary>
    public static class CommonWpfUtils
    {
        /// <summary>
        /// Shows the text in a message box with the error title and icon.
        /// </summary>
        public static void ErrorBox(string text)
        {
            MessageBox.Show(text, LangStrings.dTitleError, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Loads a picture, e.g. "pack://application:,,,/CommonWpf;component/Resources/Pi_OTP.png", fully
        /// into memory and frozen, so that any thread may use it.
        /// </summary>
        public static BitmapImage LoadImageFile(string uri)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
