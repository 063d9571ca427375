/*
 * Adapts the repository and publisher lists of a publication manifest to the UI's URI collection,
 * and turns URI collections back into repository location lists.
 */
using DORLERIA.Publications.Data;
using Applications.Chat.Data;
using Applications.Chat.Data.URIs;
using System.Diagnostics.CodeAnalysis;
using DORLERIA;

#nullable enable

namespace Applications.Chat.Converters {
  internal static class ManifestConverter {

    public static UriCollection? GetRepositoryURICollection(this IPublicationManifest manifest) {
      return GetURICollection(manifest.Repositories);
    }

    public static UriCollection? GetPublisherURICollection(this IPublicationManifest manifest) {
      return GetURICollection(manifest.Publishers);
    }

    /// <summary>
    /// Null or empty input gives null, not an empty collection; every string, publisher ones
    /// included, is wrapped as a RepositoryUri.
    /// </summary>
    public static UriCollection? GetURICollection(IEnumerable<string>? urilist) {
      return urilist != null && urilist.Any()
        ? new UriCollection {
          Items = urilist.Select(e => new RepositoryUri {URI = e}).Cast<UriItem>().ToList()
        } : null;
    }
    
    public static RepositoryList? GetRepositoryList(this IPublicationManifest manifest) {
      var list = manifest.Repositories;
      return list is not null && list.Any() ? new() { Locations = list.ToList() } : null;
    }

    /// <summary>
    /// Never returns null: a null collection gives an empty RepositoryList, and OfType drops items
    /// whose URI is null.
    /// </summary>
    public static RepositoryList GetRepositoryList(this UriCollection? uricol) {
      var result = new RepositoryList();
      if (uricol is not null) {
        result = result.WithLocations(uricol.Items.Select(e => e.URI).OfType<string>());
      }
      return result;
    }

    /// <summary>
    /// A null collection or a null Items list gives an empty sequence; null URIs pass through
    /// unchanged.
    /// </summary>
    public static IEnumerable<string>? GetRepositoryLocations(this UriCollection? uricol) {
      return uricol?.Items?.Select(e => e.URI) ?? Enumerable.Empty<string>();
    }
  }
}
