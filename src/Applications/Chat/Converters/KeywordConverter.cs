/*
 * Turns free search text into word lists, and manifest keywords into UI keyword records;
 * user-entered keywords get a removal action, and the same keywords can be filtered back out
 * later.
 */
using Applications.Chat.Data;
using Common;
using DORLERIA.Publications.Data;

#nullable enable

namespace Applications.Chat.Converters {
  
  internal static class KeywordConverter {
    /// <summary>
    /// Splits on spaces and tabs only, drops empty pieces and maps each word through ToSHA256, so
    /// "red  car" gives two digests; null or whitespace-only text gives an empty list.
    /// </summary>
    public static List<byte[]> ParseSearchText(string? text) {
      // Do not search if empty
      if (string.IsNullOrWhiteSpace(text)) {
        return new List<byte[]>();
      }
      // Split words and compute SHA256 digests
      return text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(s => s.ToSHA256()).ToList();
    }
        
    /// <summary>
    /// Same split as above but without hashing; null becomes an empty list.
    /// </summary>
    public static List<string> ParseSearchTextS(string? text) {
      // Split words
      return (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    public static KeywordInfoCollection ConvertKeywordInfos(IEnumerable<ManifestKeyword>? keywords) {
      keywords = keywords ?? Enumerable.Empty<ManifestKeyword>();
      return new KeywordInfoCollection() { Keywords = keywords.Select(ConvertKeywordInfo).ToList() };
    }
    
    public static KeywordInfo ConvertKeywordInfo(ManifestKeyword argument) {
      var result = new KeywordInfo();
      result.Text = argument.Text;
      result.IsImplicit = argument.IsImplicit;
      result.IsCaseSensitive = argument.IsCaseSensitive;
      // Only explicit keywords get the KeywordRemove action; implicit ones leave Actions unset.
      if (!result.IsImplicit) {
        result.Actions = new List<object>() { new ActionCommandIDList() { SList = "KeywordRemove" } };
      }
      return result;
    }

    /// <summary>
    /// A null collection or a null Keywords list yields an empty sequence; implicit keywords are
    /// skipped.
    /// </summary>
    public static IEnumerable<string> ExtractUserKeywords(this KeywordInfoCollection infos) {
      var list = infos?.Keywords;
      return (list ?? Enumerable.Empty<KeywordInfo>()).Where(e => !e.IsImplicit).Select(e => e.Text);
    }
  }
}
