/*
 * Connects a raw WebSocket to chat clients: changed workspace paths, application notifications and
 * replies to client messages are serialized and written to the socket, and incoming frames are
 * deserialized into UI log entries or client status reports. Socket, timer and dispatcher
 * callbacks only queue events, and the handlers registered in the constructor act on them. The
 * Initial, Running and Final states decide what each handler may do. Reading and sending take
 * turns: a read starts only when no send is in flight, and each send completion or passive message
 * restarts reading. Changed paths gather in an accumulator until a timed ChangeNotifyEvent drains
 * them into one collection.
 */
namespace Applications.Chat.Services
{
  using DORLERIA;
  using Applications.Chat.Data;
  using Applications.Chat.Diagnostics;
  using Applications.Chat.Serialization;
  using Applications.Chat.Settings;
  using DORLERIA.Changes;
  using DORLERIA.Collections.Abstract;
  using DORLERIA.Extensions;
  using DORLERIA.Namespaces;
  using DORLERIA.Notifications;
  using Common;
  using Common.Stateful;
  using Communication.Client.WebSocket;
  using Communication.Server.HTTP.Abstract;
  using Communication.Server.HTTP.WebSockets;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// Holds each changed path once until ReadChanges hands the set over and empties it. The lock on
  /// the dictionary lets workspace-change callbacks add paths while the service drains them.
  /// </summary>
  internal class ChangeNotificationAccumulator
  {
    class Entry
    {
      /// <summary>
      /// FirstModified is set only when a path first enters the set, and LastModified moves with
      /// each later change.
      /// </summary>
      public DateTime FirstModified;
      public DateTime LastModified;

      public Entry(DateTime ts)
      {
        FirstModified = ts;
        LastModified = ts;
      }
    }

    private Dictionary<string, Entry> _entries;

    public ChangeNotificationAccumulator()
    {
      _entries = new Dictionary<string, Entry>();
    }

    /// <summary>
    /// A path already present keeps its FirstModified and only takes the new time as LastModified.
    /// For example, a path changed at t1 and again at t2 before a drain holds First t1 and Last t2.
    /// An empty list changes nothing.
    /// </summary>
    public void AddModifiedPath(DateTime changetime, IEnumerable<string> pathlist)
    {
      lock (_entries)
      {
        foreach (var notifypath in pathlist)
        {
          Entry entry;

          if (!_entries.TryGetValue(notifypath, out entry))
          {
            entry = new Entry(changetime);
            _entries.Add(notifypath, entry);
          }
          else
          {
            entry.LastModified = changetime;
          }
        }
      }
    }

    public ChangeNotificationCollection ReadChanges()
    {
      ChangeNotificationCollection changes =  new ChangeNotificationCollection();

      lock (_entries)
      {
        // Only the keys become records. The set is cleared under the same lock, so a path added
        // after this point goes into the next drain and is neither lost nor sent twice. If nothing
        // was gathered, Records is an empty list.
        changes.Records = _entries.Select((p) => new ChangeNotificationRecord(p.Key)).ToList();
        _entries.Clear();
      }

      return changes;
    }
  }

  internal class ChatNotifyService: StatefulObject, IRawSocketService
  {
    /// <summary>
    /// Created on the first read of Protocol from the Context that ProcessStart set; see
    /// ValidateProtocol.
    /// </summary>
    private Lazy<WebSocketProtocol> _protocol;

    protected ChangeNotificationAccumulator Accumulator { get; }
    public ICollectionManager Manager { get; }
    protected IRawSocketContext Context { get; private set; }
    protected WebSocketProtocol Protocol { get { return _protocol.Value; } }
    /// <summary>
    /// A new serializer is built on each access.
    /// </summary>
    protected ChatApiSerializer Serializer { get { return new ChatApiSerializer(); } }
    protected TimerScheduler Scheduler { get; }

    /// <summary>
    /// _sendqueue holds sends not yet written, and _sending is the one being written, null when
    /// idle. _receiving is true from the start of a read until its content has arrived.
    /// </summary>
    private Queue<SendEvent> _sendqueue;
    private SendEvent _sending;
    private bool _receiving;
    private readonly int _id;
    /// <summary>
    /// _seed gives each instance the _id that ToString shows, for example "ChatNotifyService(3)".
    /// _instancecount counts instances made and not yet disposed.
    /// </summary>
    private static int _seed;
    private static int _instancecount;

    public event EventHandler Closed;

    public ChatNotifyService(ICollectionManager manager)
    {
      Manager = manager ?? throw new ArgumentNullException("manager");
      _id = Interlocked.Increment(ref _seed);
      _sendqueue = new Queue<SendEvent>();
      _protocol = new Lazy<WebSocketProtocol>(ValidateProtocol);
      Accumulator =  new ChangeNotificationAccumulator();
      Scheduler = new TimerScheduler();

      this.AddHandler<StartEvent>(ProcessStart);
      this.AddHandler<ReceiveStartEvent>(ProcessReceiveStart);
      this.AddHandler<ReceiveEvent>(ProcessReceive);
      this.AddHandler<SendEvent>(ProcessSend);
      this.AddHandler<SendCompleteEvent>(ProcessSendComplete);
      this.AddHandler<ChangeNotifyEvent>(ProcessChangeNotify);
      this.AddHandler<RawNotifyEvent>(ProcessRawNotify);
      this.AddHandler<AppNotifyEvent>(ProcessAppNotify);
      this.AddHandler<UIStatusEvent>(ProcessUIStatus);
      this.AddHandler<ErrorEvent>(ProcessError);
      this.AddHandler<StopEvent>(ProcessStop);

      Interlocked.Increment(ref _instancecount);
    }

    /// <summary>
    /// Each flag is looked up on every access, so tracing can be switched while the service runs.
    /// </summary>
    protected override bool ShowEvents { get { return Common.ClassTrace.IsTraceEnabled(typeof(ChatNotifyEventsTraceFlag)); } }
    protected override bool ShowState { get { return Common.ClassTrace.IsTraceEnabled(typeof(ChatNotifyStateTraceFlag)); } }
    protected bool Verbose { get { return Common.ClassTrace.IsTraceEnabled(typeof(ChatNotifyVerboseTraceFlag)); } }
    protected bool ShowRawIO { get { return Common.ClassTrace.IsTraceEnabled(typeof(ChatNotifyRawIOTraceFlag)); } }
    protected bool ShowIO { get { return Common.ClassTrace.IsTraceEnabled(typeof(ChatNotifyIOTraceFlag)); } }
    protected bool ShowUILogs { get { return Common.ClassTrace.IsTraceEnabled(typeof(ChatShowUITraceFlag)); } }

    public override string ToString()
    {
      return GetType().Name + "(" + _id + ")";
    }

    /// <summary>
    /// Calls to this method are dropped when DEBUG is not defined.
    /// </summary>
    [Conditional("DEBUG")]
    private void TraceLowIO(string message, params object[] data)
    {
      Trace(ShowRawIO, message, data);
    }

    private WebSocketProtocol ValidateProtocol()
    {
      // Context is set only on the way into Running. With the default Lazy mode an exception from
      // this factory is cached, so a first access outside Running makes every later access throw
      // as well.
      if (State is Running)
      { return new WebSocketProtocol(Context); }

      throw new InvalidOperationException("E4488-23: missing context.");
    }

    protected override void OnEnterState(StateBase snew)
    {
      base.OnEnterState(snew);
      
      if (snew is Running)
      {
        // Entering Running starts the first read and subscribes to dispatcher notifications.
        // OnExitState removes those subscriptions when Running is left.
        QueueEvent(new ReceiveStartEvent());

        NotificationDispatcher.RawEvent += OnRawEvent;
        NotificationDispatcher.AppEvent += OnAppEvent;
      }
      else if (snew is StatefulObject.Final)
      {
        // On Final the context is dropped, the workspace subscription made in Start is removed,
        // and Closed is raised with null event args.
        Context = null;
        Manager.CollectionChanged -= OnWorkspaceChanged;

        Closed?.Invoke(this, null);
      }
    }

    private void OnAppEvent(object sender, INotificationInfo info)
    {
      QueueEvent(new AppNotifyEvent(info));
    }

    protected override void OnExitState(StateBase sold)
    {
      base.OnExitState(sold);

      if (sold is Running)
      {
        NotificationDispatcher.RawEvent -= OnRawEvent;
        NotificationDispatcher.AppEvent -= OnAppEvent;
      }
    }

    private void ProcessStart(StartEvent e)
    {
      // A start outside Initial, such as a second start, is reported as unhandled and changes
      // nothing.
      if (State is StatefulObject.Initial)
      {
        Context = e.Context;

        SetState(new Running());
        return;
      }

      ReportUnhandledEvent(e);
    }

    /// <summary>
    /// Starts a read only while Running, while no send is in flight and while no read is pending, so
    /// the socket never has two reads at once. Each finished send or passive message restarts reading through this
    /// event.
    /// </summary>
    private void ProcessReceiveStart(ReceiveStartEvent e)
    {
      try
      {
        if (State is Running && _sending == null && !_receiving)
        {
          // Set before the asynchronous wait so that another ReceiveStartEvent queued in the
          // meantime is ignored. Only a successful ReadContentReceived clears it.
          _receiving = true;
          Protocol.WaitForFrame().ContinueWith(ReadFrameReceived);
        }
      }
      catch (Exception error)
      {
        // A synchronous failure while starting the wait stops the service through ErrorEvent.
        QueueEvent(new ErrorEvent(error));
      }
    }

    private void ProcessReceive(ReceiveEvent e)
    {
      // The stream filled by ReadContentReceived is disposed here, whether parsing succeeds or
      // not.
      using (MemoryStream content = e.Content)
      {
        try
        {
          // Rewound because the copy left the position at the end.
          content.Position = 0;

          object input = Serializer.Deserialize(content);

          Trace(ShowIO, "M4488-24: CHAT ==N=> [" + input + "]:", input.ToDebugString());

          Dispatch(input);
        }
        catch (Exception error)
        {
          // An unparsable message is logged as a hex dump and skipped. Reading restarts here
          // because Dispatch, which would otherwise restart it, was not reached.
          Warning(true, "W4490-07: CHAT notify parsing error, ignored:", new object[] { HexDump.Convert(content.ToArray(), 16), error });

          QueueEvent(new ReceiveStartEvent());
        }
      }
    }

    private void ProcessSend(SendEvent e)
    {
      // Sends that arrive outside Running are dropped.
      if (State is Running)
      {
        _sendqueue.Enqueue(e);
        TryFlushSendQueue();
      }
    }

    /// <summary>
    /// When the queue is empty, reading restarts. Otherwise the next queued send goes first, and
    /// its completion comes back here. Only the completion of the send in flight ends it; the one
    /// that a passive message queues leaves it running. A failed send stops the service.
    /// </summary>
    private void ProcessSendComplete(SendCompleteEvent e)
    {
      // A passive completion carries a null Previous, so it never clears the send in flight.
      if (_sending != null && e.Previous == _sending)
      { _sending = null; }

      if (e.Exception != null)
      {
        QueueEvent(new ErrorEvent(e.Exception));
        return;
      }

      // Reading restarts only when nothing waits to be sent. If sends are queued, the next one
      // starts below and reading waits for its completion.
      if (_sendqueue.Count == 0)
      { QueueEvent(new ReceiveStartEvent()); }

      if (State is Running)
      {
        TryFlushSendQueue();
      }
    }

    private void ProcessChangeNotify(ChangeNotifyEvent e)
    {
      if (State is Running)
      {
        // Takes every path gathered so far. If an earlier ChangeNotifyEvent already drained them,
        // an empty collection is sent.
        var changes = Accumulator.ReadChanges();
        Trace(Verbose, "M4549-10: forwarding " + changes.Records.Count + " notification(s) ...", changes.ToDebugString());

        SendResponse(changes);
      }
      else
      {
        ReportUnhandledEvent(e);
      }
    }

    private void ProcessRawNotify(RawNotifyEvent e)
    {
      // In Running the event is accepted and nothing further is done.
      if (!(State is Running))
      {
        ReportUnhandledEvent(e);
      }
    }

    private void ProcessAppNotify(AppNotifyEvent e)
    {
      if (State is Running)
      {
        var indication = new NotificationIndication();
        indication.Kind = e.Info.Kind;
        indication.Instance = e.Info.Instance;
        indication.Content = e.Info.Content;

        Trace(Verbose, "M5091-15: dispatch app-event " + indication.Kind.Quote() + " ...");

        SendResponse(indication);
      }
      else
      {
        ReportUnhandledEvent(e);
      }
    }

    private ClientStatusEventArgs ParseSessionState(UIStatusIndication indication)
    {
      var args = new ClientStatusEventArgs();
      args.SessionState = indication.SessionState;

      // Matching ignores case, so "Authenticated" maps like "authenticated". A null state, through
      // the null-conditional, falls to Unspecified like any unknown value.
      switch (indication.SessionState?.ToLower()) 
      {
        case "authenticated":
        case "anonymous":
          args.StatusCode = ClientStatusCode.ClientConnected;
          break;
        case "failed":
          args.StatusCode = ClientStatusCode.NotOperational;
          break;
        default:
          args.StatusCode = ClientStatusCode.Unspecified;
          break;
      }

      return args;
    }

    private void ProcessUIStatus(UIStatusEvent e)
    {
      if (State is Running)
      {
        // Status reaches the manager only if it also implements ICollectionManagerClients.
        // Otherwise a warning is logged and the status is dropped.
        if (Manager is ICollectionManagerClients managerclients)
        { managerclients.Dispatch(ParseSessionState(e.Indication)); }
        else
          Warning(true, "W4579-03: collection manager client status reporting was not supported.");
      }
      else
      {
        ReportUnhandledEvent(e);
      }
    }

    private void ProcessError(ErrorEvent e)
    {
      if (!(State is StatefulObject.Final))
      {
        // An ObjectDisposedException stops the service without a warning.
        if (!(e.Error is ObjectDisposedException))
        { Warning(true, "W4707-21: error in state [" + State + "], stopping:", e.Error); }

        // In Final, errors are ignored and no further stop is queued.
        QueueEvent(new StopEvent());
      }
    }

    private void ProcessStop(StopEvent e)
    {
      // A stop moves Running or Initial to Final. A repeated stop in Final does nothing.
      if (State is Running || State is StatefulObject.Initial)
      {
        Trace(Verbose, "M4488-22: CHAT notify service stopping.");
        SetState(new StatefulObject.Final());
      }
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      // Balances the increment made in the constructor.
      Interlocked.Decrement(ref _instancecount);
    }

    private List<string> ExtractNotificationPath(NamespaceEventArgs e)
    {
      List<string> pathlist = new List<string>();

      if (e.ChangeSet != null)
      {
        // A container change whose elements include no container is recorded by its rooted path,
        // and the predicate returns false. A container with container elements returns true and is
        // not recorded, and any other change returns false. Without a change set the event's own
        // Path is recorded, and with neither the list stays empty.
        e.ChangeSet.Filter((f) =>
        {
          if (f.Change.Kind.IsContainer())
          {
            if (!f.Change.Elements.Any((e) => e.Kind.IsContainer()))
            {
              pathlist.Add(f.Path.ToRootedPath());
              return false;
            }

            return true;
          }

          return false;
        }, false);
      }
      else if (e.Path != null)
      {
        pathlist.Add(e.Path.ToRootedPath());
      }

      return pathlist;
    }

    private void OnWorkspaceChanged(object sender, NamespaceEventArgs e)
    {
      List<string> pathlist = ExtractNotificationPath(e);
      // Events without a change set are stamped with the current UTC time.
      DateTime changetime = e.ChangeSet?.ChangeTime ?? DateTime.UtcNow;

      Trace(Verbose, "M4549-04: CHAT change notification " + e.Code + " to notify-service:", pathlist.ToSeparatorList("\n"), e.ChangeSet?.ToDebugString());

      // Paths are only gathered here. Sending waits for the ChangeNotifyEvent queued by the timer,
      // so paths changed before that drain go out in one collection.
      Accumulator.AddModifiedPath(changetime, pathlist);

      Scheduler.SetTimeout("change-notify", 0.2, () =>
      {
        QueueEvent(new ChangeNotifyEvent());
      });
    }

    private void OnRawEvent(object sender, NotificationEventArgs args)
    {
      NotificationIndication indication = new NotificationIndication();
      indication.Kind = args.Kind;
      // An Instance or Content that is not a string becomes null.
      indication.Instance = args.Instance as string;
      indication.Content = args.Content as string;

      QueueEvent(new RawNotifyEvent(indication));
    }

    void IRawSocketService.Start(Communication.Server.HTTP.Abstract.IRawSocketContext context, object rsparam)
    {
      Trace(Verbose, "M4488-21: CHAT notify service starting ...");

      // The workspace subscription is made before Running is reached and is removed on entering
      // Final.
      QueueEvent(new StartEvent(context));
      Manager.CollectionChanged += OnWorkspaceChanged;
    }

    void IRawSocketService.Stop(Communication.Server.HTTP.Abstract.IRawSocketContext context)
    {
      Trace(Verbose, "R5070-09: stop from raw socket context ...");

      QueueEvent(new StopEvent());
    }

    /// <summary>
    /// A marker state; Initial and Final come from the base class.
    /// </summary>
    private class Running: StatefulObject.StateBase
    {
    }

    private class StartEvent: StatefulObject.EventBase
    {
      public IRawSocketContext Context { get; }

      public StartEvent(IRawSocketContext context)
      {
        Context = context;
      }
    }

    private class StopEvent: StatefulObject.EventBase
    {
    }

    private class ReceiveStartEvent : StatefulObject.EventBase
    {
    }

    private class ReceiveEvent : StatefulObject.EventBase
    {
      public MemoryStream Content { get; }

      public ReceiveEvent(MemoryStream content)
      {
        Content = content;
      }
    }

    private class SendEvent : StatefulObject.EventBase
    {
      /// <summary>
      /// Holds the serialized message, set to position 0 by SendResponse, and SendWork copies it
      /// from there.
      /// </summary>
      public MemoryStream Content;

      public SendEvent(MemoryStream content)
      {
        Content = content;
      }
    }

    private class SendCompleteEvent : StatefulObject.EventBase
    {
      /// <summary>
      /// Previous is null for the completion a passive message queues. Exception is null after a
      /// successful send or when the one-argument constructor was used.
      /// </summary>
      public SendEvent Previous { get; }

      public AggregateException Exception { get { return exception; } }

      public SendCompleteEvent(SendEvent previous)
      {
        Previous = previous;
      }

      private AggregateException exception;

      public SendCompleteEvent(SendEvent previous, AggregateException exception)
      {
        Previous = previous;
        this.exception = exception;
      }
    }

    private class ChangeNotifyEvent : StatefulObject.EventBase
    {
    }

    private class RawNotifyEvent : StatefulObject.EventBase
    {
      public NotificationIndication Indication;

      public RawNotifyEvent(NotificationIndication indication)
      {
        Indication = indication;
      }
    }

    private class AppNotifyEvent : StatefulObject.EventBase
    {
      public INotificationInfo Info { get; }

      public AppNotifyEvent(INotificationInfo info)
      {
        Info = info;
      }
    }

    private class UIStatusEvent : StatefulObject.EventBase
    {
      public UIStatusIndication Indication { get; }

      public UIStatusEvent(UIStatusIndication indication)
      {
        Indication = indication;
      }
    }

    private class ErrorEvent : StatefulObject.EventBase
    {
      public readonly Exception Error;

      public ErrorEvent(Exception error)
      {
        Error = error;
      }
    }

    void ReadFrameReceived(Task<WebSocketFrameInfo> task)
    {
      // A faulted wait stops the service through ErrorEvent.
      Exception error = task.Exception;

      if (error != null)
      {
        QueueEvent(new ErrorEvent(error));
      }
      else
      {
        MemoryStream s = new MemoryStream();
        // The frame code is read now because ReadContentReceived needs it after the content copy
        // has finished.
        var code = task.Result.Code;

        Protocol.CopyToAsync(s).ContinueWith((t) => ReadContentReceived(t, s, code));
      }
    }

    void ReadContentReceived(Task t, MemoryStream s, WebSocketCode code)
    {
      Exception error = t.Exception;

      if (error != null)
      {
        QueueEvent(new ErrorEvent(error));
      }
      else
      {
        // Cleared only once the whole content is in the stream, so no new read starts in the
        // middle of a frame.
        _receiving = false;

        switch (code)
        {
          // Terminal, Ping and Pong frames are parsed as messages. Close closes the protocol and
          // queues no new read. Any other code is skipped and reading restarts.
          case WebSocketCode.Terminal:
          case WebSocketCode.Ping:
          case WebSocketCode.Pong:
            QueueEvent(new ReceiveEvent(s));
            break;
          case WebSocketCode.Close:
            s.Dispose();
            Protocol.Close();
            break;
          default:
            s.Dispose();
            QueueEvent(new ReceiveStartEvent());
            break;
        }
      }
    }

    private void ReceiveUILog(UILogMessageCollection logs)
    {
      int count = 0;

      // With UI log tracing off the messages are discarded, yet the reply queued in Dispatch is
      // still sent.
      if (ShowUILogs)
      {
        foreach (var log in logs.Messages ?? Enumerable.Empty<UILogMessage>())
        {
          // Blank messages are skipped and not counted; three messages with one blank give a count
          // of 2.
          if (!string.IsNullOrWhiteSpace(log.Message))
          {
            Common.Log.Create(LogSeverity.network).WithHeader("UI: " + log.Message).Submit();
            count++;
          }
        }

        Trace(Verbose, "M4490-10: received " + count + " user-interface log messages.");
      }
    }

    void Dispatch(object message)
    {
      // Passive means no reply will be sent. Such a message queues a SendCompleteEvent with a null
      // Previous so that ProcessSendComplete restarts reading.
      bool passive = true;

      if (message is UILogMessageCollection logs)
      {
        // Logs are written on a background task, and the UILogResult reply is queued after that
        // task ends, whatever its outcome. The completion of that reply restarts reading.
        Task.Factory.StartNew(() => ReceiveUILog(logs)).ContinueWith((t) => SendResponse(new UILogResult()));
        passive = false;
      }
      else if (message is UIStatusIndication status)
      {
        QueueEvent(new UIStatusEvent(status));
      }
      else if (message != null)
      {
        // An unknown type is warned about and a null message is ignored silently; both are still
        // passive.
        Warning(true, "E4490-08: CHAT notify input [" + message + "] unsupported, ignored.");
      }

      if (passive)
      { QueueEvent(new SendCompleteEvent(previous: null)); }
    }

    void SendResponse(object response)
    {
      try
      {
        Trace(ShowIO, "M4488-24: CHAT <=N== [" + response + "]:", response.ToDebugString());
        MemoryStream s = new MemoryStream();

        // Serialized into memory first, so only a whole message reaches the send queue.
        Serializer.Serialize(response, s, true);
        s.Position = 0;

        QueueEvent(new SendEvent(s));
      }
      catch (Exception e)
      {
        throw e.PreserveStackTrace();
      }
    }

    private void TryFlushSendQueue()
    {
      if (_sending == null && 0 < _sendqueue.Count)
      {
        // _sending is set before the write starts, which keeps this method and ProcessReceiveStart
        // from starting anything while the write runs. The completion, with any exception, comes
        // back as an event.
        SendEvent sending = _sending = _sendqueue.Dequeue();
        SendWork(sending).ContinueWith((t) => QueueEvent(new SendCompleteEvent(sending, t.Exception)));
      }
    }

    private async Task SendWork(SendEvent e)
    {
      // The content is written from its current position and flushed before the task ends, so
      // SendCompleteEvent follows the flush.
      await e.Content.CopyToAsync(Protocol);
      await Protocol.FlushAsync();
    }
  }
}
