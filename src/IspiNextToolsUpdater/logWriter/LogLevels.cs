/*
 * Integer logging levels, from 0 for exceptions up to 6 for the most detailed debug output.
 */
namespace logWriter
{
    public static class logLevels
    {
        public const int Exception = 0;
        public const int Error = 1;
        public const int Warning = 2;
        public const int Information = 3;
        public const int Information2 = 4;
        public const int Debug = 5;
        public const int Debug2 = 6;
    }

}
