/*
 * Integer constants that give names to password mapping codes, so callers need not use bare
 * numbers.
 */
namespace SimpleProgrammingTool.Views
{
    public static class SimplePasswordMappings
    {
        public const int Default = 0;
        public const int OtConfig = 11;
        public const int OEM = 12;
        public const int MSK = 13;
        public const int PwmConfig = 14;
    }
}
