using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RentaVik.Common
{
    /// <summary>
    /// Helpers shared by all parts: string compares, hex and byte array handling, ECG hashes.
    /// </summary>
    public static class Utils
    {
        public static void ConsoleOut(string text)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }

        /// <summary>
        /// Case-insensitive equality; two nulls are equal, a null and a string are not.
        /// </summary>
        public static bool StrCmp(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// As StrCmp, after trimming both strings.
        /// </summary>
        public static bool StrCmpT(this string a, string b)
        {
            return StrCmp(a?.Trim(), b?.Trim());
        }

        /// <summary>
        /// Case-insensitive substring test; false when either string is null.
        /// </summary>
        public static bool StrContains(string text, string part)
        {
            return text != null && part != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Two hex digits a byte, with an optional "0x" prefix; reverse gives the bytes last first.
        /// Throws on odd length or a non-hex digit.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex, bool reverse = false)
        {
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            if (hex.Length % 2 != 0)
                throw new FormatException("Odd number of hex digits: " + hex);
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            if (reverse)
                Array.Reverse(data);
            return data;
        }

        /// <summary>
        /// Upper-case hex, two digits a byte, no separators; the inverse of HexStringToByteArray.
        /// </summary>
        public static string ByteArrayToString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        /// <summary>
        /// Joins up to four bytes into a number, the first byte most significant when msbFirst.
        /// </summary>
        public static uint JoinBytesToUint(byte[] data, bool msbFirst)
        {
            uint value = 0;
            for (int i = 0; i < data.Length; i++)
                value = (value << 8) | data[msbFirst ? i : data.Length - 1 - i];
            return value;
        }

        /// <summary>
        /// A positive shift puts that many zero bytes in front of the data, a negative one drops that
        /// many leading bytes; the array grows or shrinks accordingly.
        /// </summary>
        public static void ShiftRightArray(ref byte[] data, int shift)
        {
            byte[] result = new byte[Math.Max(0, data.Length + shift)];
            if (shift >= 0)
                Array.Copy(data, 0, result, shift, data.Length);
            else
                Array.Copy(data, -shift, result, 0, result.Length);
            data = result;
        }

        /// <summary>
        /// True when both arrays hold the same bytes and have the same length.
        /// </summary>
        public static bool CompareArrayStrict(byte[] a, byte[] b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        /// <summary>
        /// True when b starts with all of a's bytes; b may be longer (a read of whole blocks).
        /// </summary>
        public static bool CompareArrayData(byte[] a, byte[] b)
        {
            return a != null && b != null && b.Length >= a.Length && b.Take(a.Length).SequenceEqual(a);
        }

        public static void ArrayFill<T>(T[] array, T value)
        {
            Array.Fill(array, value);
        }

        /// <summary>
        /// Twelve hex digits of GTIN, then two each of firmware and hardware major, e.g.
        /// "0403B1C2D3E40201". DecodeEcgHash reads it back.
        /// </summary>
        public static string GenerateEcgHash(ulong gtin, byte fwMajor, byte hwMajor)
        {
            return gtin.ToString("X12") + fwMajor.ToString("X2") + hwMajor.ToString("X2");
        }

        public static EcgIdentification DecodeEcgHash(string hash)
        {
            if (hash == null || hash.Length < 5)
                throw new FormatException("Not an ECG hash: " + hash);
            int n = hash.Length;
            return new EcgIdentification(
                ulong.Parse(hash.Substring(0, n - 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture),
                int.Parse(hash.Substring(n - 4, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture),
                int.Parse(hash.Substring(n - 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The 16-bit OT password, high byte first, as it is written to the password bank.
        /// </summary>
        public static byte[] GetOtPasswordBytes(uint password)
        {
            return new byte[] { (byte)(password >> 8), (byte)password };
        }

        /// <summary>
        /// This machine's id in GUID form (hex groups joined by '-'): the system machine id, or a
        /// hash of the machine name where there is none.
        /// </summary>
        public static string GetMachineId()
        {
            string id = null;
            if (OperatingSystem.IsWindows())
                id = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            else
                foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (id == null && File.Exists(path))
                        id = File.ReadAllText(path).Trim();
            if (Guid.TryParse(id, out Guid guid))
                return guid.ToString().ToUpperInvariant();
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToString().ToUpperInvariant();
        }

        /// <summary>
        /// True when a file can be created and deleted in the folder.
        /// </summary>
        public static bool HasAccess(DirectoryInfo directory)
        {
            try
            {
                string probe = Path.Combine(directory.FullName, Path.GetRandomFileName());
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the program's informational version names a beta build, e.g. "4.1.0-beta2".
        /// </summary>
        public static bool IsBeta()
        {
            string version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return StrContains(version, "beta");
        }

        /// <summary>
        /// Decimal, or hex with a "0x" prefix; anything else, null included, gives 0.
        /// </summary>
        public static int ParseIntOrZero(string text)
        {
            return (int)ParseOrZero(text, int.MinValue, int.MaxValue);
        }

        public static uint ParseUintOrZero(string text)
        {
            return (uint)ParseOrZero(text, uint.MinValue, uint.MaxValue);
        }

        private static long ParseOrZero(string text, long min, long max)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text))
                return 0;
            bool ok = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long value)
                : long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return ok && value >= min && value <= max ? value : 0;
        }
    }
}
