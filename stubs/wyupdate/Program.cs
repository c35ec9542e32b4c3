// Stand-in for wyUpdate.exe, the updater that the Simple Programming Tool (032) and DalteLio (035)
// start with "/quickcheck /justcheck /noerr" (check only) and "/skipinfo" (install). There is no
// update server here. The check reads wyupdate.txt beside this program: line 1 the installed
// version, line 2 the path of a file whose first line is the newest published version. It exits
// as wyUpdate does: 0 no update, 1 check error (no or unreadable file), 2 update available.
// Installing is not stood in for: it says so and exits 1.
using System;
using System.IO;
using System.Linq;

namespace WyUpdateStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("wyUpdate stand-in (stubs/wyupdate): no update server; versions come from wyupdate.txt.");
            if (!args.Any(a => a.Equals("/justcheck", StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine("Installing updates is not part of this stand-in.");
                return 1;
            }
            try
            {
                var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "wyupdate.txt"));
                var installed = Version.Parse(lines[0].Trim());
                var newest = Version.Parse(File.ReadLines(lines[1].Trim()).First().Trim());
                Console.WriteLine($"installed {installed}, newest {newest}");
                return newest > installed ? 2 : 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Update check failed: " + ex.Message);
                return 1;
            }
        }
    }
}
