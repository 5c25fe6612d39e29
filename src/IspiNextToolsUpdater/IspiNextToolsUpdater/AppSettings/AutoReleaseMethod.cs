namespace AppSettings
{
    /// <summary>
    /// Determines Auto Release Method
    /// </summary>
    public static class AutoReleaseMethod
    {
        /// <summary>
        /// Plain int codes, not an enum; only 0 to 2 have a name here.
        /// </summary>
        public const int NoAutoRelease = 0;
        public const int AutoReleaseLatest = 1;
        public const int AutoReleaseMelvafenRelease = 2;
    }
}
