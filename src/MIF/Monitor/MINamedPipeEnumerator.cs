using System.Collections.Generic;
using System.Text.RegularExpressions;
using MIF.Abstract;
using MIF.Diagnostics;
using Common.Stateful;
using System.IO.Pipes;
using static MIF.Converters.MIPipeNameGenerator;
using System.Threading.Tasks;
using MIF.Converters;
using Common;
using MIF.Data;
using MIF.Data.RecordSets;
using System.Diagnostics;

namespace MIF.Monitor
  {
  /// <summary>Contains management interface named-pipe <see cref="MINamedPipeProxy"/> objects.</summary>
  public class MINamedPipeEnumerator : MISourceBase, IMIEnumerator
    {
    #region constructs

    /// <summary>enumerate <see cref="MINamedPipeProxy"/> instances.</summary>
    private class PopulateEvent: StatefulObject.WaitableEventTaskBase<int>
      {
      /// <summary>set on the poll timer's own populate, which nobody waits for.</summary>
      public bool IsPoll;
      }

    /// <summary>signals a proxy state change.</summary>
    private class ProxyStateChangedEvent: StatefulObject.EventBase
      {
      #region fields
      public readonly MINamedPipeProxy Proxy;
      #endregion

      public ProxyStateChangedEvent(MINamedPipeProxy proxy)
        {
        Proxy=proxy;
        }
      }

    /// <summary>poll timer tick.</summary>
    private class TickEvent: StatefulObject.EventBase
      {
      }
    #endregion

    #region fields
    /// <summary>configured proxies associated pids.</summary>
    private readonly Dictionary<int, MINamedPipeProxy> _proxies;
    /// <summary>configured proxies associated with process-names.</summary>
    private readonly Dictionary<string, MINamedPipeProxy> _namedproxies;
    /// <summary>completed when all proxies are populated.</summary>
    private readonly WaitableEventQueue<PopulateEvent> _populationwaiters;
    /// <summary>initial name filter of management interface enabled processes.</summary>
    private readonly Lazy<Regex> _processfilter;
    /// <summary>state polling timer</summary>
    private readonly System.Timers.Timer _polltimer;
    #endregion

    #region props
    /// <summary>the name of the host being enumerated.</summary>
    public string HostName { get; }

    /// <summary>enumerate known proxies.</summary>
    public IEnumerable<MINamedPipeProxy> Proxies
      {
      get
        {
        return GetProxies();
        }
      }

    /// <summary>enumerate running enabled proxies.</summary>
    public IEnumerable<MINamedPipeProxy> Connectors
      {
      get
        {
        return GetProxies(p => p.IsConnected);
        }
      }

    /// <summary>the process name filter.</summary>
    public string ProcessNameFilter { get; }

    /// <summary>the default list of network object programs.</summary>
    public string ProcessNameFilterDefault => "runtest;cfs.console;brivotec*;dorleria.*;TermLog2WB;Techlog*;mibevia*;cune*;cuho*;dotnet;cube4265.*";

    /// <summary>a name filter for processes which are candidates for enabling the management interface.</summary>
    protected Regex ProcessFilter => _processfilter.Value;
    #endregion

    #region methods

    /// <summary>initialize a named pipe enumerator to the given <paramref name="hostname"/> using
    /// the optionally supplied <paramref name="programfilter"/>.</summary>
    /// <param name="hostname">the host name to enumerate.</param>
    /// <param name="programfilter">wildcard filter for programs to include.</param>
    public MINamedPipeEnumerator(string? hostname=null, string? programfilter=null)
      {
      HostName=hostname??Environment.MachineName;
      // A null programfilter concatenates as empty, giving a leading ";" before the default list;
      // the combined list is only compiled on first use of ProcessFilter.
      ProcessNameFilter=programfilter+";"+ProcessNameFilterDefault;
      _proxies=new Dictionary<int, MINamedPipeProxy>();
      _processfilter=new Lazy<Regex>(ValidateProcessNameFilter);
      _populationwaiters=new WaitableEventQueue<PopulateEvent>();
      _namedproxies=new Dictionary<string, MINamedPipeProxy>();
      _polltimer=new System.Timers.Timer(1000);

      //  add handlers.
      this.AddHandler<PopulateEvent>(ProcessPopulate);
      this.AddHandler<ProxyStateChangedEvent>(ProcessProxyStateChanged);
      this.AddHandler<DisposeEvent>(ProcessDispose);
      this.AddHandler<QueryEvent>(ProcessQuery);
      this.AddHandler<TickEvent>(ProcessTick);

      //  attach events.
      _polltimer.Elapsed+=(_,_)=>QueueEvent(new TickEvent());
      // AutoReset is off, so each elapse fires once; ProcessPopulate re-arms the timer after every
      // populate, so ticks never overlap and the poll runs roughly every second after each
      // completed pass.
      _polltimer.AutoReset=false;
      }

    /// <summary>describe the constructed object.</summary>
    public override string ToString()
      {
      return $"MI-NP-Enum({HostName})";
      }

    /// <summary>Gets whether to trace proxies.</summary>
    protected bool ShowProxies => Verbose;

    protected override bool ShowIO => base.ShowIO||ClassTrace.IsTraceEnabled(typeof(MINamedPipeEnumeratorIOTraceFlag));

    /// <summary>compile the process filter.</summary>
    private Regex ValidateProcessNameFilter()
      {
      Regex r=WildcardFactory.BuildWildcardsFromList(ProcessNameFilter);
      Trace(Verbose, $"R5005-08: using [{nameof(ProcessNameFilter)}]:", r.ToString());
      return r;
      }

    /// <summary>async start populating the named pipe list.</summary>
    private void ProcessPopulate(PopulateEvent e)
      {
      bool complete=false;
      Exception? error=null;

      //  start a populate process.
      try
        {
        PopulateWork();

        //  if there are proxies being enabled, wait for them (the poll's own populate is not held).
        if(!e.IsPoll&&AreProxiesPending())
          {
          _populationwaiters.Enqueue(e);
          complete=true;
          }

        //  arm the polling timer.
        if(!_polltimer.Enabled)
          {
          _polltimer.Enabled=true;
          }
        }

      //  catch errors.
      catch(Exception ex)
        {
        error=ex;
        }

      //  complete.
      if(!complete)
        {
        e.Complete(error);
        }
      }

    /// <summary>invoked when a proxy changes state.</summary>
    private void ProcessProxyStateChanged(ProxyStateChangedEvent e)
      {

      //  trace.
      Trace(ShowProxies, $"M4125-19: MI/NPE proxy {e.Proxy.PID}{(e.Proxy.IsConnected?" connected":null)}{(e.Proxy.IsReady?" ready":null)}{(e.Proxy.Error!=null?" failed":null)}", e.Proxy.Error);

      //  add proxies by program name as they are readied.
      string remoteprogram = e.Proxy.RemoteStatus?.ProgramName!;
      // Proxies whose remote status has no program name are reachable only by PID, never by name.
      if(remoteprogram!=null)
        {
        lock(_namedproxies)
          {
          if(e.Proxy.IsReady)
            {
            Trace(Verbose, $"U4857-03: named proxy {remoteprogram.Quote()} -> [{e.Proxy?.ToString()}]  is ready ...");
            // Two processes reporting the same program name share one key; the one readied last
            // wins.
            _namedproxies[remoteprogram]=e.Proxy!;
            }

          //  remove from the named proxies.
          else
            {
            _namedproxies.Remove(remoteprogram);
            }
          }
        }

      //  any and all proxies ready?
      if(!AreProxiesPending())
        {
        _populationwaiters.Complete();
        }
      }

    /// <summary>process an MI query.</summary>
    private void ProcessQuery(QueryEvent e)
      {
      bool deferred=false;
      Exception? error=null;

      //  dispatch.
      try
        {
        // QueryDispatch is async void and completes the event itself, so returning from it marks
        // the event as deferred; only a synchronous throw completes it here.
        QueryDispatch(e);
        deferred=true;
        }

      //  catch errors.
      catch(Exception ex)
        {
        error=ex;
        }

      //  complete.
      if(!deferred)
        {
        e.Complete(error);
        }
      }

    /// <summary>process the state polling timer.</summary>
    private void ProcessTick(TickEvent e)
      {
      QueueEvent(new PopulateEvent() { IsPoll=true });
      // Proxies returns a snapshot list, so proxies removed by the queued populate do not disturb
      // this loop.
      foreach(MINamedPipeProxy p in Proxies)
        {
        p.OnTick();
        }
      }

    /// <summary>process state dispose.</summary>
    private void ProcessDispose(DisposeEvent e)
      {
      if(State is not StatefulObject.Final)
        {
        SetState(new StatefulObject.Final());
        //  held populate waiters are failed, since their proxies are disposed.
        _populationwaiters.Complete(new InvalidOperationException("E5308-02: MI enumerator was disposed while populating."));
        }
      }

    protected override void Dispose(bool disposing)
      {
      base.Dispose(disposing);
      _polltimer.Dispose();
      lock(_proxies)
        {
        foreach(MINamedPipeProxy proxy in _proxies.Values)
          {
          proxy.Dispose();
          }
        _proxies.Clear();
        }
      }

    /// <summary>determine if any proxies are not ready.</summary>
    private bool AreProxiesPending()
      {
      // Must run on the event-processing path; the lock still guards against the timer and public
      // accessors reading _proxies concurrently.
      Assert(IsProcessing);
      lock(_proxies)
        {
        return _proxies.Values.Any(e => !e.IsReady);
        }
      }

    /// <summary>dispatch an MI query.</summary>
    private async void QueryDispatch(QueryEvent e)
      {
      bool deferred=false;
      MIQueryAnalyzer analyzer = new MIQueryAnalyzer(e.Parameters);
      Exception? error=null;

      //  trace.
      Trace(ShowIO, "M4108-05: MI <==== query "+analyzer.Path.Quote());

      //  evaluate the query path.
      try
        {

        //  case: self.
        if(analyzer.NumberOfSegments==0)
          {
          e.Result=QuerySelf();
          }

        //  select by name.
        else
          {
          MIQuery query;
          MINamedPipeProxy? proxy;
          // The first path segment chooses the route: Connectors, Processes, a numeric PID, or a
          // readied program name.
          string name=analyzer.Names.First();
          switch(name)
            {
            case nameof(Connectors):
              if(analyzer.NumberOfSegments==1)
                {
                e.Result=CreateResult().WithRecordSet(GetConnectorsRS());
                break;
                }

              //  connector by name, or identifier.
              string child=analyzer.Names.Skip(1).First();
              proxy=LookupProxy(child);
              query=analyzer.CreateNestedQuery(2);
              if(proxy==null) throw new ApplicationException("E5268-06: MI proxy unavailable.");
              e.Result=await proxy.Query(query);
              break;

            case "Processes":
              if(analyzer.NumberOfSegments==1)
                {
                query=analyzer.CreateNestedQuery(1);
                // "Processes" fans the remaining query out to every connected proxy and merges the
                // answers.
                e.Result=await QueryProcesses(e, query);
                break;
                }
              throw new NotSupportedException("E5268-05: MI enumerator cannot look up a process by PID.");

            default:

              //  numeric.
              if(int.TryParse(name, out int pid))
                {
                // Numeric names are looked up only as PIDs, so a program whose name is all digits
                // is never found by name here.
                if(!_proxies.TryGetValue(pid, out proxy)) throw new ArgumentException("E4108-09: MI enumerator did not find the given proxy.");
                }

              //  identifier like.
              else if(!_namedproxies.TryGetValue(name, out proxy))
                throw new ArgumentException($"E4108-08: MI enumerator expected process identifier or program-name, got {name.Quote()}.");
              query=analyzer.CreateNestedQuery(1);
              if(proxy==null) throw new ApplicationException("E5268-06: MI proxy unavailable.");
              e.Result=await proxy.Query(query);
              break;
            }
          }
        }

      //  catch errors.
      catch(Exception ex)
        {
        error=ex;
        }

      //  complete.
      if(!deferred)
        {
        // deferred is never set, so this always runs and reports either the result or the caught
        // error.
        QueryComplete(e, null, error);
        }
      }

    /// <summary>Lookup proxy by name, or identifier.</summary>
    private MINamedPipeProxy LookupProxy(string nameorpid)
      {

      //  PID.
      if(int.TryParse(nameorpid, out int childpid))
        {
        // A numeric string is treated only as a PID and never falls through to the name lookup.
        if(!_proxies.TryGetValue(childpid, out MINamedPipeProxy childproxy)) throw new ArgumentException("E4108-09: MI enumerator did not find the given proxy.");
        return childproxy;
        }

      //  Name.
      if(_namedproxies.TryGetValue(nameorpid, out MINamedPipeProxy namedproxy)) return namedproxy;

      //  other.
      throw new ArgumentException($"E4108-08: MI enumerator expected process identifier or program-name, got {nameorpid.Quote()}.");
      }

    /// <summary>query self.</summary>
    private MIResult QuerySelf()
      {
      return
        CreateResult()
          .WithRecordSet(MIRecordSetFactory.CreateSelf<MIEnumerator>(GetSelfMI()))
          .WithRecordSet(GetCollectionsRS());
      }

    /// <summary>get self management interface object.</summary>
    private MIEnumerator GetSelfMI()
      {
      return new MIEnumerator()
        {
        Implementation = GetType().FullName!,
        ManagementDomainID = MIManager.Instance.ManagementDomainID,
        OSVersion = Environment.OSVersion.VersionString,
        HostName = Environment.MachineName
        };
      }

    /// <summary>process-id query routing.</summary>
    private Task<MIResult> QueryProcesses(QueryEvent e, MIQuery query)
      {

      //  prepare queries for connected clients which were successful.
      Task<MIResult>[] queries = Connectors.Select(c => c.Query(query)).ToArray();

      //  complete the event when all sources process the query.
      return Task.WhenAll(queries).ContinueWith(t =>
        {
        MIResult result = CreateResult();
        // Only queries that did not fault contribute; a proxy that fails is dropped silently from
        // the combined result instead of failing the whole query.
        result.Results=queries.Where(q => q.Exception==null)
          .Select(q => q.Result)
          .ToList();
        return result;
        });
      }

    /// <summary>get root collection RS.</summary>
    private MIRecordSet GetCollectionsRS()
      {
      return
        MIRecordSetFactory.CreateCollection(
          new MICollection(nameof(Connectors)));
      }

    /// <summary>get the connector RS.</summary>
    private MIRecordSet GetConnectorsRS() => MIRecordSetFactory.Create(
      nameof(Connectors),
      Proxies.Where(p => p.IsConnected)
        .Select(p => ConvertToConnectorMI(p))
        .OrderBy(p => p.SourceKey), MIRecordSetFlags.None);

    /// <summary>convert proxy object to management interface object.</summary>
    private MIConnector ConvertToConnectorMI(MINamedPipeProxy p)
      {
      // Connectors are keyed by program name when known, otherwise by PID text, and sorted by that
      // key in GetConnectorsRS.
      string sourcekey = p.RemoteStatus?.ProgramName??p.PID.ToString();
      return
        new MIConnector()
          {
          SourceKey=sourcekey,
          ProcessID=p.PID,
          ProgramName=p.RemoteStatus?.ProgramName,

          MemorySize=p.Process.PrivateMemorySize64,
          ProcessName=p.Process.ProcessName,
          StartTime=p.StartTime,
          };
      }

    /// <summary>asynchronous enumerator.</summary>
    public Task Populate()
      {
      return QueueEvent(new PopulateEvent()).Task;
      }

    private void PopulateWork()
      {

      //  trace.
      Trace(Verbose, $"M4318-01: populate process filter {ProcessNameFilter.Quote()}.");

      //  enumerate running eligible processes.
      Process[] processes = Process.GetProcesses().Where(p => ProcessFilter.IsMatch(p.ProcessName)).ToArray();

      //  enumerate processes into the dictionary.
      foreach(Process p in processes)
        {
        Trace(Verbose, $"-) {p.ProcessName.PadRight(50)} {p.Id}");
        // Existing proxies are reused, so only new PIDs create and start a proxy.
        GetProxy(p.Id, p);
        }

      //  remove any remaining missing proxies.
      lock(_proxies)
        {
        HashSet<int> affectedpids=new HashSet<int>(processes.Select(e => e.Id));
        // The keys are copied with ToList before removal, because the dictionary cannot be
        // modified while enumerating its keys.
        foreach(int missingpid in _proxies.Keys.Where(p => !affectedpids.Contains(p)).ToList())
          {
          Trace(ShowProxies, $"M4125-17: MI/NPE process {missingpid} closed ...");
          MINamedPipeProxy proxy = _proxies[missingpid];
          _proxies.Remove(missingpid);
          // Only _proxies is cleaned here; an entry in _namedproxies leaves only when its proxy
          // reports a not-ready state change.
          proxy.Dispose();
          }
        }
      }

    /// <summary>get the pipe name from the given <paramref name="pid"/>.</summary>
    public static string GetPipeNameFromPID(int pid)
      {
      return MIF.Converters.MIPipeNameGenerator.GetPipeName(pid);
      }

    /// <summary>get a list of proxies.</summary>
    private IEnumerable<MINamedPipeProxy> GetProxies(Func<MINamedPipeProxy, bool>? filter=null)
      {
      filter??=_ => true;
      lock(_proxies)
        {
        // The filtered copy is made under the lock, so callers can iterate it without holding the
        // lock.
        return _proxies.Values.Where(filter).ToList();
        }
      }

    /// <summary>lookup an existing proxy or create <see cref="MINamedPipeProxy"/> from the provided
    /// <paramref name="pid"/>.</summary>
    private MINamedPipeProxy GetProxy(int pid, Process process)
      {
      bool create=false;
      MINamedPipeProxy? entry;

      //  lookup/create.
      lock(_proxies)
        {
        if(!_proxies.TryGetValue(pid, out entry!))
          {
          entry=new MINamedPipeProxy(pid, GetPipeNameFromPID(pid), process);
          _proxies.Add(pid, entry);
          Trace(ShowProxies, $"M4125-18: MI/NPE proxy {pid} created.");
          create=true;
          }
        }

      //  connect.
      if(create)
        {
        // The handler is attached outside the lock and only for newly created proxies, so each
        // proxy gets exactly one subscription; state changes are marshalled as events onto the
        // processing queue.
        entry.StateChanged+=(_, _) => QueueEvent(new ProxyStateChangedEvent(entry));
        entry.Start();
        }

      //  return the given entry.
      return entry;
      }
    #endregion
    }
  }
