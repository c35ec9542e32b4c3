using System;

namespace RentaVik.ReadbackEngines
{
    internal static class OTReadbackDebug
    {
        public static void Writeln(string text)
        {
#if OTREADBACK_INTERNAL_DEBUG
            Tracer.Debug(text);
#else
            return;
#endif
        }

        public static void ConsoleOut(string text)
        {
#if OTREADBACK_INTERNAL_DEBUG
            Console.WriteLine(text);
#else
            return;
#endif
        }
    }
}
