/*
 * Keeps a set of monitoring destinations keyed by lowercased URI host and answers path-style
 * queries by routing them to its own collection listings, to a destination's enumerator or to a
 * log source. Work arrives as events: Connect queues a ConnectEvent, whose processor normalizes
 * the URI and creates the destination, and creation queues a DestinationCreatedEvent that starts
 * population and moves the client into Populating. Each finished population queues a
 * DestinationPopulatedEvent, and when none remain loading the state becomes Ready and held queries
 * are queued again. Queries are routed in Ready, held in Populating and failed in any other state;
 * disposal moves to Final and fails the held queries.
 */
using Common;
using Common.Stateful;
using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MIF.Monitor
{
    public class MIClient : MISourceBase, IMIClient
    {
        #region construction

        static MIClient()
        {
            MIAdapterFactory.Instance.RegisterDriver("pipe", (u, p) => new MINamedPipeEnumerator(u.Host, p.ProgramFilter));
        }

        /// <summary>
        /// The program filter is handed to every driver through MIAdapterParameters in
        /// CreateDestination; each AddHandler call maps one event type to the processor that
        /// handles it.
        /// </summary>
        public MIClient(string programfilter = null)
        {
            ProgramFilter = programfilter;
            _destinations = new Dictionary<string, Destination>();
            _pendingqueries = new WaitableEventQueue<QueryEvent>();
            _populating = new HashSet<Destination>();

            AddHandler<ConnectEvent>(ProcessConnect);
            AddHandler<DestinationCreatedEvent>(ProcessDestinationCreated);
            AddHandler<DestinationPopulatedEvent>(ProcessPopulateComplete);
            AddHandler<QueryEvent>(ProcessQuery);
            AddHandler<DisposeEvent>(ProcessDispose);
        }

        public string ProgramFilter { get; }

        #endregion
        #region lifecycle

        /// <summary>
        /// Marker state with no data; only its type matters in the State checks below.
        /// </summary>
        private class Populating : StateBase
        {
            public Populating()
            {
            }
        }

        private class Ready : StateBase
        {
            public Ready()
            {
            }
        }
        /// <summary>
        /// I/O tracing is on when the base class enables it or when tracing is enabled for the
        /// MIClientIOTraceFlag type.
        /// </summary>
        protected override bool ShowIO => base.ShowIO || ClassTrace.IsTraceEnabled(typeof(Diagnostics.MIClientIOTraceFlag));

        protected override void OnStateChanged(StatefulObject.StateBase sold, StatefulObject.StateBase snew)
        {
            base.OnStateChanged(sold, snew);
            // Entering Ready puts queries held during Populating back on the event queue, so
            // ProcessQuery sees them again in Ready and routes them; this repeats after every
            // later population cycle.
            if (snew is Ready)
                _pendingqueries.Requeue(e => QueueEvent(e));
        }

        #endregion
        #region event processors

        private void ProcessConnect(ConnectEvent e)
        {
            Exception error = null;
            try
            {
                var uri = NormalizeDestinationUri(e.Destination);
                GetDestination(uri, true);
            }
            catch (Exception exn)
            {
                error = exn;
            }

            e.Complete(error);
        }

        private void ProcessDestinationCreated(DestinationCreatedEvent e)
        {
            var destination = e.Destination;
            // Add returns false when this destination is already loading, so a repeated created
            // event does not start a second Populate.
            if (_populating.Add(destination))
            {
                // The continuation runs whether Populate succeeds or fails, so a failed load still
                // takes the destination out of the populating set; the failure is logged.
                destination.Populate().ContinueWith(t =>
                {
                    Warning(t.IsFaulted, $"W5308-03: MI client destination {destination.Key.Quote()} populate failed: {t.Exception?.ToSummaryString()}", t.Exception);
                    QueueEvent(new DestinationPopulatedEvent(destination));
                });

                // Only Initial or Ready move to Populating; if the client is already Populating it
                // stays there and simply waits for one more destination.
                if (State is Initial || State is Ready)
                    SetState(new Populating());
            }
        }

        /// <summary>
        /// Moves to Ready once the last population finishes; while another destination is still
        /// loading, the state stays Populating.
        /// </summary>
        private void ProcessPopulateComplete(DestinationPopulatedEvent e)
        {
            var destination = e.Destination;
            // A completion for a destination not in the set is ignored. The Populating check keeps
            // a completion that arrives after disposal from moving a Final client back to Ready.
            if (_populating.Remove(destination))
                if (State is Populating && _populating.Count == 0)
                    SetState(new Ready());
        }

        /// <summary>
        /// "enqueued" means something else completes the event: QueryRouting completes it through
        /// QueryComplete, or the pending queue holds it until Ready or disposal. Otherwise it is
        /// completed here, with the error if one was thrown.
        /// </summary>
        private void ProcessQuery(QueryEvent e)
        {
            bool enqueued = false;
            Exception error = null;
            try
            {
                if (State is Ready)
                {
                    QueryRouting(e);
                    enqueued = true;
                }
                else if (State is Populating)
                {
                    enqueued = _pendingqueries.Enqueue(e);
                }
                else
                {
                    throw new InvalidOperationException($"E4108-02: MI client query not possible in state [{State}].");
                }
            }
            catch (Exception exn)
            {
                error = exn;
            }

            if (!enqueued)
                e.Complete(error);
        }

        private void ProcessDispose(DisposeEvent e)
        {
            // A second dispose finds the state already Final and does nothing.
            if (State is not Final)
            {
                SetState(new StatefulObject.Final());
                // Queries held while Populating are failed, since Ready never comes now.
                _pendingqueries.Complete(new InvalidOperationException("E5308-01: MI client was disposed while the query was held."));
            }
        }

        #endregion
        #region api

        /// <summary>
        /// Returns the task of the waitable event; ProcessConnect completes it.
        /// </summary>
        public Task Connect(string destination)
        {
            return QueueEvent(new ConnectEvent(destination)).Task;
        }

        /// <summary>
        /// Takes a snapshot of the manager's log sources, then stores them under the lock by name,
        /// so calling this again replaces entries with the same name instead of adding duplicates.
        /// </summary>
        public void IncludeLogSources()
        {
            var sources = MIManager.Instance.QuerySources().OfType<IMILogSource>().ToList();
            lock (_logsources)
            {
                foreach (var source in sources)
                {
                    _logsources[source.Name] = new LogSource(source);
                    Trace(true, $"R5267-08: include log source {source.Name.Quote()}.");
                }
            }
        }

        protected class ConnectEvent : WaitableEventTaskBase<string>
        {
            public string Destination { get; }
            public ConnectEvent(string destination)
            {
                Destination = destination;
            }
        }

        #endregion

        #region private

        /// <summary>
        /// The factory picks the driver from the URI scheme, for example the pipe driver registered
        /// in the static constructor.
        /// </summary>
        private Destination CreateDestination(string key, Uri uri)
        {
            IMIEnumerator enumerator;
            MIAdapterParameters parameters = new MIAdapterParameters();
            parameters.ProgramFilter = ProgramFilter;
            enumerator = MIAdapterFactory.Instance.CreateDriver(uri, parameters);
            return new Destination(uri, key, enumerator);
        }

        private static IMIEnumerator CreateNamedPipeDestination(Uri uri)
        {
            return new MINamedPipeEnumerator(uri.Host, null);
        }
        private Destination GetDestination(Uri uri, bool createif = false)
        {
            var key = uri.Host.ToLower();
            if (!_destinations.TryGetValue(key, out var destination) && createif)
            {
                destination = CreateDestination(key, uri);
                _destinations.Add(key, destination);
                Trace(Verbose, $"M4857-04: destination {key.Quote()} -> [{destination}].");
                QueueEvent(new DestinationCreatedEvent(destination));
            }

            return destination;
        }
        /// <summary>
        /// Lookup is exact, so a query segment must match the lowercased host key.
        /// </summary>
        private Destination GetDestinationByKey(string key)
        {
            _destinations.TryGetValue(key, out var d);
            return d;
        }

        /// <summary>
        /// Routes by path segments. No segments returns the two collection names. "Destinations"
        /// alone lists destinations; "Destinations/h/rest" forwards a nested query built from
        /// segment 2 onward to destination h. "LogSources" works the same way for log sources. Any
        /// other first segment is tried as a destination key with a nested query from segment 1, so
        /// "h/rest" and "Destinations/h/rest" reach the same destination. The finally block reports
        /// the outcome and any error through QueryComplete.
        /// </summary>
        private async void QueryRouting(QueryEvent e)
        {
            Exception error = null;
            MIQueryAnalyzer analyzer = new MIQueryAnalyzer(e.Parameters);
            try
            {
                QueryStart(e, analyzer);

                if (analyzer.NumberOfSegments == 0)
                {
                    e.Result = QuerySelf();
                    return;
                }

                var segment0 = analyzer.Segments.First();
                switch (segment0.Name)
                {
                    case "Destinations":
                        if (1 == analyzer.NumberOfSegments)
                        {
                            e.Result = CreateResult()
                                .WithRecordSet(GetDestinationsRS());
                            break;
                        }
                        else
                        {
                            var segment1 = analyzer.Segments.Skip(1).First();
                            var d = GetDestinationByKey(segment1.Name);
                            if (d != null)
                            {
                                var query = analyzer.CreateNestedQuery(2);
                                e.Result = await d.Query(query);
                            }
                            else
                            {
                                throw new ApplicationException($"E5268-02: destination {segment1.Name.Quote()} was not found.");
                            }


                        }
                        break;
                    case "LogSources":
                        if (1 == analyzer.NumberOfSegments)
                        {
                            e.Result = CreateResult()
                                .WithRecordSet(GetLogSourcesRS());
                            break;
                        }
                        else
                        {
                            var segment1 = analyzer.Segments.Skip(1).First();
                            var source = GetLogSourceByKey(segment1.Name);
                            if (source != null)
                            {
                                var query = analyzer.CreateNestedQuery(2);
                                e.Result = await source.Source.Query(query);
                            }
                            else
                            {
                                throw new ApplicationException($"E5268-28: log source {segment1.Name.Quote()} was not found.");
                            }
                        }
                        break;
                    default:
                        {
                            var d = GetDestinationByKey(segment0.Name);
                            if (d != null)
                            {
                                var query = analyzer.CreateNestedQuery(1);
                                e.Result = await d.Query(query);
                            }
                            else
                            {
                                throw new ArgumentException($"E4106-40: MI client segment {segment0.Name.Quote()} was not accepted.");
                            }
                        }
                        break;
                }

                // Each branch either sets a result or throws, so a null result reaching this point
                // breaks that rule.
                Assert(e.Result != null, null);
            }
            catch (Exception exn)
            {
                error = exn;
            }
            finally
            {
                QueryComplete(e, null, error);
            }
        }

        /// <summary>
        /// Read under the same lock that IncludeLogSources uses when writing.
        /// </summary>
        private LogSource GetLogSourceByKey(string name)
        {
            // Read under the lock used in IncludeLogSources.
            lock (_logsources)
            {
                _logsources.TryGetValue(name, out var source);
                return source;
            }
        }

        /// <summary>
        /// Keeps only results from tasks that ran to completion and takes the error summary from
        /// the combined WhenAll task.
        /// </summary>
        private MIResult CollectResults(Task<MIResult[]> t, Task<MIResult>[] queries)
        {
            var result = CreateResult();
            result.Results = queries.Where(q => q.Status == TaskStatus.RanToCompletion).Select(q => q.Result).ToList();
            result.ErrorMessage = t.Exception?.ToSummaryString();
            return result;
        }

        private MIResult QuerySelf()
        {
            return CreateResult().WithRecordSet(GetCollectionsRS());
        }

        /// <summary>
        /// Each destination's task is continued into an MIResult, with a failed query turned into a
        /// result that carries only its error message, so one failing destination does not drop the
        /// others' results.
        /// </summary>
        private Task<MIResult> QueryDestinations(IEnumerable<Destination> dlist, MIQuery query)
        {
            Task<MIResult>[] dresults = dlist.Select(d => d.Query(query).ContinueWith(t =>
            {
                MIResult result;
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    result = t.Result;
                }
                else
                {
                    result = CreateResult();
                    result.ErrorMessage = t.Exception?.ToSummaryString();
                }

                return result;
            })).ToArray();

            return Task.WhenAll(dresults).ContinueWith(t => CollectResults(t, dresults));
        }

        private MIRecordSet GetCollectionsRS()
        {
            return MIRecordSetFactory.CreateCollection(new[] { new MICollection("Destinations"), new MICollection("LogSources") });
        }

        /// <summary>
        /// Destinations are marked as the default record set and log sources as non-default;
        /// destination values are read without a lock.
        /// </summary>
        private MIRecordSet GetDestinationsRS()
        {
            var rs = MIRecordSetFactory.Create<MIDestination>("Destinations", _destinations.Values.Select(ConvertToMI));
            rs.Flags |= MIRecordSetFlags.IsDefault;
            return rs;
        }

        /// <summary>
        /// Copies the log sources into a list inside the lock, then builds the record set outside
        /// it.
        /// </summary>
        private MIRecordSet GetLogSourcesRS()
        {
            List<MILogSource> sources;
            lock (_logsources)
                sources = _logsources.Values.Select(ConvertToMI).ToList();
            var rs = MIRecordSetFactory.Create("LogSources", sources);
            rs.Flags |= MIRecordSetFlags.NonDefault;
            return rs;
        }

        private MILogSource ConvertToMI(LogSource source)
        {
            return new MILogSource()
            {
                Name = source.Name,
                ServiceUrl = source.Url,
            };
        }

        /// <summary>
        /// Kind is the enumerator's runtime type name, and Status is the fixed text "connected" for
        /// every destination.
        /// </summary>
        private MIDestination ConvertToMI(Destination argument)
        {
            return new MIDestination
            {
                Key = argument.Key,
                Kind = argument.Enumerator.GetType().Name,
                Status = "connected",
                Scheme = argument.Location.Scheme,
                Location = argument.Location.ToString(),
                ManagementDomainID = MIManager.Instance.ManagementDomainID
            };
        }

        private Uri NormalizeDestinationUri(string argument)
        {
            if (argument == "." || argument == null)
                argument = "pipe://" + Environment.MachineName;

            if (!Uri.TryCreate(argument, UriKind.Absolute, out var result))
                throw new ArgumentException($"E4865-24: MI adapter URI {argument.Quote()} parsing failed.");

            if (String.IsNullOrEmpty(result.Host))
                throw new ArgumentException($"E4865-25: MI adapter URI {argument.Quote()} malformed, missing hostname.");

            return result;
        }


        #endregion
        #region private nested types

        /// <summary>
        /// Pairs a location and key with the enumerator that serves them; the class defines no
        /// equality, so the populating set compares destinations by reference.
        /// </summary>
        private class Destination
        {
            public Destination(Uri uri, string key, IMIEnumerator enumerator)
            {
                Location = uri ?? throw new ArgumentNullException("uri");
                Key = key ?? throw new ArgumentNullException("key");
                Enumerator = enumerator ?? throw new ArgumentNullException("enumerator");
            }

            public string Key { get; }
            public DateTime LastPopulated { get; set; }

            public Task Populate()
            {
                return Enumerator.Populate();
            }

            public IMIEnumerator Enumerator { get; }
            public Uri Location { get; }

            public Task<MIResult> Query(MIQuery query)
            {
                return Enumerator.Query(query);
            }
        }

        private class DestinationCreatedEvent : EventBase
        {
            public Destination Destination { get; }
            public DestinationCreatedEvent(Destination destination)
            {
                Destination = destination;
            }
        }

        private class DestinationPopulatedEvent : EventBase
        {
            public Destination Destination { get; }
            public DestinationPopulatedEvent(Destination destination)
            {
                Destination = destination;
            }
        }

        /// <summary>
        /// Destinations keyed by lowercased host; entries are added only and never removed.
        /// </summary>
        private readonly Dictionary<string, Destination> _destinations;
        /// <summary>
        /// Queries held while Populating, released on Ready and failed on disposal.
        /// </summary>
        private readonly WaitableEventQueue<QueryEvent> _pendingqueries;
        /// <summary>
        /// Destinations whose population has started but has not yet reported back; Ready waits
        /// until it is empty.
        /// </summary>
        private readonly HashSet<Destination> _populating;
        private readonly Dictionary<string, LogSource> _logsources = new Dictionary<string, LogSource>();

        /// <summary>
        /// Wraps a log source so that its name and host URL can be read for record sets, and
        /// queries can be forwarded through Source.
        /// </summary>
        private class LogSource
        {
            private IMILogSource source;
            public string Name => source.Name;
            public string Url => source.LogHostURL;
            public IMILogSource Source => source;

            public LogSource(IMILogSource source)
            {
                this.source = source;
            }
        }

        #endregion
    }
}
