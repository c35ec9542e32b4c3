/*
 * An attached DocumentXaml string property holds a file path. Each change to its value loads that
 * file as RTF into a new FlowDocument, which then replaces the RichTextBox's document. The
 * property binds two-way by default.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace RentaVik.CommonWpf.Views
{
    public class RichTextBoxHelper : DependencyObject
    {
        public static readonly DependencyProperty DocumentXamlProperty
           = DependencyProperty.RegisterAttached(
               "DocumentXaml",
               typeof(string),
               typeof(RichTextBoxHelper),
               new FrameworkPropertyMetadata()
               {
                   BindsTwoWayByDefault = true,
                   PropertyChangedCallback = (obj, e) =>
                   {
                       // This cast runs outside the try block, so attaching the property to
                       // anything other than a RichTextBox throws instead of being ignored.
                       var richTextBox = (RichTextBox)obj;
                       
                       // Load the RTF file at the given path into a document
                       try
                       {
                           // A null or missing path makes the FileStream constructor throw, and
                           // the catch below ignores the error.
                           var xaml = GetDocumentXaml(richTextBox);
                           var doc = new FlowDocument();
                           var range = new TextRange(doc.ContentStart, doc.ContentEnd);
                           using (var fileStream = new FileStream(xaml, FileMode.Open, FileAccess.Read))
                           {
                               // The range spans the whole empty document, so the loaded RTF
                               // becomes all of its content.
                               range.Load(fileStream, DataFormats.Rtf);
                               fileStream.Close();
                               // The document is replaced only after the load succeeds, so a
                               // failed load leaves the previous content showing.
                               richTextBox.Document = doc;
                           }
                       }
                       catch (Exception)
                       {
                       }

                   }
               }
               );

        // Get the attached property
        public static string GetDocumentXaml(DependencyObject obj)
        {
            return (string)obj.GetValue(DocumentXamlProperty);
        }

        // Set the attached property
        public static void SetDocumentXaml(DependencyObject obj, string value)
        {
            // WPF calls the change callback only when the value differs, so setting the same path
            // again does not reload the file.
            obj.SetValue(DocumentXamlProperty, value);
        }
    }
}
