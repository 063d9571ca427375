namespace DORLERIA.Configuration
{
    /// <summary>
    /// Where the program keeps its settings and credentials; the shell sets the directories.
    /// </summary>
    public static class DORLERIAConfiguration
    {
        /// <summary>
        /// Null until set: settings are then not kept, and there is no automatic login.
        /// </summary>
        public static string SettingsDirectory { get; set; }

        public static string SecurityDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORLERIA", "Security");

        public static string CredentialDirectory => Path.Combine(SecurityDirectory, "PFX");

        public static string CatalogServiceName => "cube/catalog";

        public static string BodyFileName => "body.html";
    }
}
