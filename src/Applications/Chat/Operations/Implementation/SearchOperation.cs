/*
 * Runs a keyword search across repositories and returns the hits as search results. The search
 * text is parsed into anchors, the repositories come from the preferences service when one exists,
 * and a SearchTask collects manifest headers. Hits are grouped by publication key, so each
 * publication appears once, its copy and source list ordered by repository preference. Each
 * header's content is then loaded concurrently from the manifest cache into a presentation, the
 * optional filters are applied, and the result lists the searched locations and the remaining
 * search results.
 */
using CFS.Commands.Database.Parameters;

using Common;

using CUBE4265.Operations.Tasks;

using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Repositories;


using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common.Collections;

using Applications.Chat.Data;
using Applications.Chat.Diagnostics;
using Applications.Chat.Exceptions;
using Applications.Chat.Manifest.Presentations;
using Applications.Chat.Operations.Abstract;

using DORLERIA.Publications.Data;

using Applications.Chat.Manifest;
using Applications.Chat.Converters;

namespace Applications.Chat.Operations.Implementation;

internal class SearchOperation
  : Operation
{
  public override string ActionCode
    => (this.Command.Action ?? "standard");

  /// <summary>
  /// Cast once in the constructor, so a context carrying another command type fails at
  /// construction.
  /// </summary>
  public SearchCommand Command { get; }

  public override string CommandName => "SEARCH";

  public SearchOperation(OperationContext context)
    : base(context)
  {
    this.Command
      = (SearchCommand)context.Command;
  }

  protected override bool ShowSummary
    => base.ShowSummary || typeof(ChatSearchOperationTraceFlag).IsTraceEnabled();

  protected bool ShowSearch
    => typeof(ChatSearchOperationTraceFlag).IsTraceEnabled();

  public override async Task Execute()
  {
    Exception error = null;

    var security = this.Collections.DefaultSecurity;
    List<byte[]> anchors;

    OrderedSet<IRepositoryLocator> repositories;

    try
    {
      anchors = KeywordConverter.ParseSearchText(this.Command.SearchText);

      this.Trace(
        this.ShowSearch, $"M4439-08: search {this.Command.SearchText.Quote()}:",
        anchors.ToDebugString());

      // Stays empty without a preferences service, so the search task falls back to the default
      // repository.
      repositories = new OrderedSet<IRepositoryLocator>();

      var preferences =
        this.Collections.TryGetService<IRepositoryPreferences>();

      if (null != preferences)
      {
        var locators =
          await preferences.GetSearchRepositories();

        repositories =
          new OrderedSet<IRepositoryLocator>(locators);
      }

      var search
        = new SearchTask(this.Collections.DefaultRepository, security)
          .WithRepositories(repositories)
          .WithAnchors(anchors);

      var searched
        = await search.Start();

      var publications
        = searched.Manifests;

      publications = this.GroupSearchResults(publications, repositories);

      this.Trace(
        this.ShowSearch,
        "W4384-03: process search-results (" + searched.Manifests?.Count() + "):",
        publications.ToDebugString());

      var items = await this.AcquireSearchResult(publications);

      var filter = this.BuildFilter(this.Command.Filtering);

      // A null filter, from no or empty filtering parameters, keeps every item.
      if (null != filter)
        items = items.Where(filter).ToArray();

      this.Trace(
        this.ShowSearch,
        "W4384-07: process manifests (" + items.Length + "):",
        new
        {
          Items = items.Select(
            (m) => new { m.Title, m.SearchResult, TypeName = m.GetType().Name }
            ).ToList(),
        }.ToDebugString());

      var result =
        new SearchResultCollection()
        {
          Repositories = new RepositoryList()
          {
            Locations = repositories.Select((r) => r.Location).ToList(),
          },
          Results = items.Select((m) => m.SearchResult).OfType<SearchResult>().ToList(),
        };

      this.AddResult(result);

      this.Trace(
        Verbose,
        $"M4379-19: CHAT operation SEARCH:", this.Command.ToDebugString(), this.Context.Result.ToDebugString());
    }
    catch (Exception failure)
    {
      // Failures are traced and rethrown, so a failed search fails the operation.
      error = failure;
      throw;
    }
    finally
    {
      if (this.ShouldTrace(error))
        this.TraceResult(
          this.Command,
          error, 
          "M4879-22",
          this.Command.SearchText, 
          LogSeverity.debug);
    }
  }

  private PublicationManifestHeader[] GroupSearchResults(
    PublicationManifestHeader[] publications,
    OrderedSet<IRepositoryLocator> repositories)
  {
    List<PublicationManifestHeader> result =
      new List<PublicationManifestHeader>();

    // Copies of one publication held in several repositories share a key and collapse into one
    // group.
    var groups =
      publications.GroupBy(
        (p) => p.PublicationKey.To20String()
      );
    
    var locations =
      repositories.Select((e) => e.Location).ToList();

    foreach (var group in groups)
    {
      // The kept copy has the lowest index in the preference list. A location absent from the list
      // gets index -1 and sorts first, and with an empty list all copies tie, so the stable sort
      // keeps search order.
      var header
        = group.OrderBy((u) => locations.IndexOf(u.Record.RepositoryLocation)).First().Clone();

      // Lists every repository holding the publication, in the same preference order.
      header.SourceRepositories
        = group.Select((u) => u.Record.RepositoryLocation).OrderBy((u) => locations.IndexOf(u)).ToList();

      result.Add(header);
    }

    return result.ToArray();
  }

  /// <summary>
  /// A null left filter yields the right one alone; otherwise both must accept the presentation.
  /// </summary>
  private Func<IPresentation, bool> ComposeFilter(Func<IPresentation, bool> left, Func<IPresentation, bool> right)
  {
    if (null == left)
      return right;

    return (a) => left(a) && right(a);
  }

  private Func<IPresentation, bool> BuildFilter(RecordSetFilteringParameters filtering)
  {
    Func<IPresentation, bool> result = null;

    // Only ContactsOnly is accepted; any other property throws, and each accepted filter is ANDed
    // onto the previous ones.
    foreach (var filter in filtering?.Filters ?? Enumerable.Empty<RecordSetFilterArgument>())
    {
      if (filter.Property == "ContactsOnly")
      {
        result =
          this.ComposeFilter(result, (e) => e is ContactPresentation);
      }

      else throw new ArgumentException(
        $"E5108-27: filter property {filter.Property.Quote()} was not supported.");
    }

    return result;
  }

  private async Task<IPresentation[]> AcquireSearchResult(
    PublicationManifestHeader[] publications)
  {
    // WhenAll returns the presentations in the same order as the headers.
    return await Task.WhenAll(publications.Select(SearchToManifestCache));
  }

  private async Task<IPresentation> SearchToManifestCache(PublicationManifestHeader p)
  {
    // The cache path is "~" followed by the content key in base32; the lookup goes through
    // Server.Collections, not this.Collections.
    string[] path = new string[] { "~", p.ContentKey.ToBase32(), };

    return PresentationFactory.GetPresentation(await Server.Collections.ManifestCache.GetEntry(path));
  }
}
