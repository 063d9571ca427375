namespace Applications.Chat.Settings
{
  using Common;
  using System.IO;

  internal static class ChatHostSettingsManager
  {
    public static bool DisableSettings = false;

    public static string SettingsDirectory 
    { 
      get { return DORLERIA.Configuration.DORLERIAConfiguration.SettingsDirectory; }
    }

    static string SettingsFileName
    {
      get { return ChatConfiguration.SettingsFileName; }
    }

    static bool Verbose
    {
      get { return Common.ClassTrace.IsTraceEnabled(typeof(ChatHostSettingsManager)); }
    }

    static void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
    {
      if (condition)
      { Common.Log.Create(severity).WithHeader("[{0,-30}] {1}", "ChatHostSettingsManager", message).WithData(data).Submit(); }
    }

    /// <summary>
    /// Returns null when settings are disabled, when the file does not exist, or when reading or
    /// parsing fails. Failures are logged as a warning and never thrown.
    /// </summary>
    public static Applications.Chat.Data.AuthenticationSettings LoadAuthenticationSettings()
    {
      string path = Path.Combine(SettingsDirectory, SettingsFileName);
      Applications.Chat.Data.AuthenticationSettings settings = null;

      try
      {
        if (!DisableSettings && File.Exists(path))
        {
          using (var input = new StreamReader(File.OpenRead(path)))
          { settings = Newtonsoft.Json.JsonConvert.DeserializeObject<Applications.Chat.Data.AuthenticationSettings>(input.ReadToEnd()); }

          Trace(Verbose, Common.LogSeverity.debug, "M4488-09: CHAT loading authentication settings from " + path.Quote() + ":", settings.ToDebugString());
        }
      }
      catch (System.Exception error)
      {
        Common.Log.CreateWarning().WithHeader("W4483-03: CHAT application settings " + path.Quote() + " loading error ignored:").WithExceptionData(error).Submit();
      }

      return settings;
    }

    /// <summary>
    /// Overwrites the file whole. DisableSettings is not checked here.
    /// </summary>
    public static void SaveAuthenticationSettings(Applications.Chat.Data.AuthenticationSettings settings)
    {
      string path = Path.Combine(SettingsDirectory, SettingsFileName);

      Trace(Verbose, Common.LogSeverity.debug, "M4978-06: CHAT save settings to " + path.Quote() + " ...");

      File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(settings));
    }

    /// <summary>
    /// Returns true only if a settings file existed and was deleted.
    /// </summary>
    public static bool ClearAuthenticationSettings()
    {
      string path = Path.Combine(SettingsDirectory, SettingsFileName);

      if (File.Exists(path))
      {
        System.IO.File.Delete(path);
        return true;
      }

      return false;
    }
  }
}
