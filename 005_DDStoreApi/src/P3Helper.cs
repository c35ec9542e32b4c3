/*
 * Rewrites and restores xmlRefs for rebranded entries when the scope is "pc". Entries with an
 * alternate gtin get the marker "xInvx" placed before the extension of their xmlRef.
 * DdFileController.GetDdfileByRef strips that marker again before opening the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DDStoreApi.Models;

namespace DDStoreApi
{
    public static class P3Helper
    {
        private static string P3FileRebrandedMark = "xInvx";

        public static DdInfo[] KeepP3Happy4InvSyrovioRebranding(IEnumerable<DdInfo> driverInfos, string scope)
        {
            // The entries are copied into an array so each xmlRef can be replaced by index.
            var driverInfoArr = driverInfos.ToArray();
            
            // Special case where we need to provide a different xmlRef for rebranded files as per P3
            if (!scope.Equals("pc", StringComparison.InvariantCultureIgnoreCase))
            {
                return driverInfoArr;
            }

            for (int i = 0; i < driverInfoArr.Length; i++)
            {
                // Only entries with a non-blank AlternateGtin are rewritten; all others keep their
                // xmlRef.
                if (!string.IsNullOrWhiteSpace(driverInfoArr[i].AlternateGtin))
                {
                    driverInfoArr[i].xmlRef = ModifyXmlRefForP3ToKeepTheOriginalFile(driverInfoArr[i].xmlRef);
                }
            }

            return driverInfoArr;
        }

        static string ModifyXmlRefForP3ToKeepTheOriginalFile(string xmlRef)
        {
            var name = Path.GetFileNameWithoutExtension(xmlRef);
            var extension = Path.GetExtension(xmlRef);
            // For example, "dev.xml" becomes "devxInvx.xml". Any directory part is dropped,
            // because only the file name without extension is kept.
            return name + P3FileRebrandedMark + extension;
        }

        public static string RemoveP3FileRebrandedMarkFromXmlRef(string xmlRef)
        {
            // Every occurrence of the marker anywhere in the string is removed, not only the one
            // before the extension.
            return xmlRef.Replace(P3FileRebrandedMark, "");
        }
    }
}
