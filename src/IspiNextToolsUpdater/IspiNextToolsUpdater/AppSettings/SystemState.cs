/*
 * Fixed integer codes 0 to 4 naming update states, from ready through two reboot steps to
 * completed or pausing.
 */
namespace AppSettings
{
    public static class SystemState
    {
        public const int ReadToUpdate = 0;
        public const int FirstRebootInitated = 1;
        public const int SecondRebootInitiated = 2;
        public const int UpdateCompleted = 3;
        public const int Pausing = 4;
    }
}
