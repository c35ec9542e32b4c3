/*
 * Two static text-output methods whose empty bodies do nothing.
 */
namespace RentaVik.ProgrammingEngines
{
    static class OTDebug
    {
        public static void Writeln(string text)
        {
        }
        public static void ConsoleOut(string text)
        {
        }
    }
}
