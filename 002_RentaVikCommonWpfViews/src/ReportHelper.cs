/*
 * Prints or saves a report built by a DocGenerator. Print loads the generated HTML into a Windows
 * Forms WebBrowser and opens its print dialog once loading ends. Export asks for a target file and
 * writes HTML or plain text, depending on the filter the user picks.
 */
using System.IO;
using RentaVik.DocumentGenerator;

namespace RentaVik.CommonWpf.Views
{
    public class ReportHelper
    {
        public static void Print(DocGenerator doc)
        {
            var wb = new System.Windows.Forms.WebBrowser();
            // The handler is attached before DocumentText is set, so the print dialog opens only
            // after the HTML has loaded.
            wb.DocumentCompleted += (sender, e) =>
            {
                wb.ShowPrintDialog();
            };
            wb.DocumentText = doc.GenerateHtml();
        }
        public static void Export(DocGenerator doc, string title, string defaultName)
        {

            System.Windows.Forms.SaveFileDialog savedialog = new System.Windows.Forms.SaveFileDialog();

            savedialog.FileName = defaultName;
            savedialog.Filter = "Html File (*.html)|*.html|Text File (*.txt)|*.txt|All Files (*.*)|*.*";
            savedialog.Title = title;
            savedialog.OverwritePrompt = true;

            if (savedialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string content;
                // FilterIndex is one-based: 2 writes text, while 1, 3 (All Files) and any other
                // value write HTML.
                switch (savedialog.FilterIndex)
                {
                    case 1:
                    default:
                        content = doc.GenerateHtml();
                        break;
                    case 2:
                        content = doc.GenerateText();
                        break;
                }
                File.WriteAllText(savedialog.FileName, content);

            }
        }
    }
}
