namespace AppSettings
{
    /// <summary>
    /// Settings of the ISPI Next Tools Updater (settings.json)
    /// </summary>
    public class IspiNextToolSettings
    {
        public bool isDownloadStation { get; set; }
        public string sharedStoreagePath { get; set; }
    }
}
