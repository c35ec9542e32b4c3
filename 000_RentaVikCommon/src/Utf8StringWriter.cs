using System.IO;
using System.Text;

namespace RentaVik.Common
{
    /// <summary>
    /// StringWriter that reports UTF-8, so serialized XML declares encoding="utf-8".
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
