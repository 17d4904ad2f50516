namespace Obnevio.ITrusteeMigration.AppStateManagement
{
    /// <summary>
    /// A resumable state file: its name without extension, and the source and target it migrates.
    /// </summary>
    public class AppStateFileInfo
    {
        public string Filename { get; set; }

        public string SourceInfo { get; set; }

        public string TargetInfo { get; set; }
    }
}
