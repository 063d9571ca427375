/*
 * Holds fixed chat settings: a feature switch, plus constant service names, request paths and a
 * file name.
 */
namespace Applications.Chat
{
   // ----------------------------------------------------------------------------

   internal static class ChatConfiguration
   {
      /// <summary>
      /// Only the four authentication feature names listed return true. Any other string, including
      /// null, returns false.
      /// </summary>
      public static bool IsFeatureEnabled(
         string feature)
      {
         bool fEnabled = false;
         if (@"authentication-pfx" == feature)
         {
            fEnabled = true;
         }
         else if (@"authentication-import" == feature)
         {
            fEnabled = true;
         }
         else if (@"authentication-cube256" == feature)
         {
            fEnabled = true;
         }
         else if (@"authentication-keystore" == feature)
         {
            fEnabled = true;
         }
         return fEnabled;
      }

      /// <summary>
      /// Each of these properties returns the same constant on every access.
      /// </summary>
      public static string DigidServiceName =>
         @"catchat";

      public static string TokenAcceptorURI =>
         @"/__token";
      
      public static string ImageCacheURI =>
         @"/__imagecache";

      public static string SettingsFileName =>
         @"settings.json";
   }
}
