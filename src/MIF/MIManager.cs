/*
 * Keeps a process-wide registry of management-information sources and answers QueryEvent requests
 * against it. Register and UnRegister change _entries, which is keyed by the source object itself,
 * and each change rebuilds _sources, the index by string key that queries and listings read. The
 * first path segment of a query picks what answers it. No segment yields process details,
 * "Sources" yields the component list, and any other name is passed to the matching source, whose
 * task completes the event later. All index access goes through _syncroot, and readers take copies
 * so they can enumerate outside the lock.
 */
using MIF.Abstract;
using MIF.Data;
using MIF.Serialization;
using MIF.Scripting;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using MIF.Converters;
using System.Reflection;

namespace MIF
{
	public class MIManager : MISourceBase
	{
		#region IMISource
		
		public static MIManager Instance => _instance.Value;
        static readonly Lazy<MIManager> _instance = new(()=>new MIManager());

		/// <summary>
		/// The value is fixed once it is read. The first get evaluates _mid, taking a value set
		/// beforehand or else the user's domain name, and any set after that throws E5180-12. For
		/// example, setting "lab" and then reading gives "lab", but reading first and then setting
		/// fails.
		/// </summary>
		public string ManagementDomainID
		{
			get { return _mid.Value; }
			set { SetMID(value); }
		}

		public string ProgramName { get; set; }

		public string ProgramPackage { get; set; }

		public string ProgramVersion { get; set; }
		#endregion

		#region Collection
		public IEnumerable<string> Sources => GetSourceNames();
		#endregion

        #region Sync root
        readonly object _syncroot = new object();
		#endregion

		#region Implementation
		/// <summary>
		/// The manager starts with an empty index and hooks ProcessQuery up for QueryEvent, so
		/// queries can arrive before any source is registered.
		/// </summary>
		MIManager()
		{
			_entries = new Dictionary<object, SourceEntry>();
			_sources = new Dictionary<string, SourceEntry>();
			_mid = new Lazy<string>(ValidateMID);
			AddHandler<QueryEvent>(ProcessQuery);
			RecomputeIndex();
		}

		protected bool ShowVerbose
			=> ClassTrace.IsTraceEnabled(typeof(MIManager));

		public override string ToString()
			=> GetType().Name;

		protected void Trace(string message)
			=> Trace(ShowVerbose, message);

		protected void Trace(bool condition, string message)
		{
			if(condition)
				Common.Log.Create(LogSeverity.debug)
						.WithHeader("[{0,-30}] {1}", this, message)
						.Submit();
		}

		#region MID implementation
		void SetMID(string value)
		{
			if (!_mid.IsValueCreated)
				_givenmid = value;
			else
				throw new InvalidOperationException("E5180-12: management domain identifier was already evaluated.");
		}

		string ValidateMID()
		{
			string	value = _givenmid ?? Environment.UserDomainName;
			Trace(Verbose, "M5180-13: using management domain " + value.Quote() + ".");
			return	value;
		}
		#endregion

		#region Sources index management
		/// <summary>
		/// Only IMISource objects are accepted. Registering an object that is already present adds
		/// no second entry; it only reapplies the parameters. The index is rebuilt when the entry
		/// is new or its key or tags changed.
		/// </summary>
		public void Register(object source, MISourceParameters parameters = null)
		{
			SourceEntry entry;
			bool addon = false;

			if (source == null)
				throw new ArgumentNullException(nameof(source));

			if (!(source is IMISource))
				throw new ArgumentException("E4862-09: source [" + source + "] was not accepted.");

			lock (_syncroot)
			{
				if (!_entries.TryGetValue(source, out entry))
				{
					entry = new SourceEntry(source);
					_entries.Add(source, entry);

					Trace("M4093-05: MI manager component [" + source + "] added.");

					addon = true;
				}

				// ApplyParameters sits on the left of || so it runs even for a new entry, letting
				// a given key take effect before RecomputeIndex reads Key.
				if (entry.ApplyParameters(parameters) || addon)
					RecomputeIndex();
			}
		}

		public void UnRegister(object source)
		{
			lock (_syncroot)
			{
				if (_entries.Remove(source))
				{
					Trace("M4093-05: MI manager component [" + source + "] removed.");
					RecomputeIndex();
				}
			}
		}

		/// <summary>
		/// Returns the collection of MI sources at the moment of the call.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<IMISource> QuerySources()
		{
			lock (_syncroot)
				return (from s in _sources.Values select s.Source).OfType<IMISource>().ToArray();
		}
		#endregion

		#region Query interface
		/// <summary>
		/// QueryDispatch returns true whenever it returns normally, so pass is false only when it
		/// threw. In that case the event is completed here with the exception; the normal paths
		/// complete it themselves, at once or in a continuation.
		/// </summary>
		void ProcessQuery(QueryEvent e)
		{
			bool	pass	= false;
			Exception	ex	= null;

			try
			{
				pass = QueryDispatch(e);
			}
			catch (Exception x)
			{
				Warning(true, "W4861-04: dispatch failed: " + x.Message, x);
				ex = x;
			}
			if (!pass)
				e.Complete(ex);
		}
		#endregion

		#region Impllementation
		/// <summary>
		/// The index is rebuilt from scratch from the entries' current keys. If two entries share a
		/// key, the one enumerated last is the one left in the index.
		/// </summary>
		void RecomputeIndex()
		{
			lock (_syncroot)
			{
				_sources.Clear();
				foreach (SourceEntry entry in _entries.Values)
					_sources[entry.Key] = entry;
			}
		}

        bool QueryDispatch(QueryEvent e)
        {
            MIQueryAnalyzer qa = new(e.Parameters);

            Trace(ShowIO, "M4109-03: MI ====> query  " + qa.Path.Quote(), ObjectDebugFormatter.ToDebugString(e.Parameters));

            // An empty path describes the manager itself: the process record set followed by a
            // collection record set naming Sources.
            if (0 == qa.NumberOfSegments)
            {
                e.Result = CreateResult()
					.WithRecordSet(GetProcessRS())
					.WithRecordSet(GetCollectionRS());
                e.Complete();
            }
            else
            {
				string firstname = qa.Names.First();

				MIQuery	nested = qa.CreateNestedQuery(1);

				// This check comes before the source lookup, so a source whose key is "Sources"
				// cannot be reached through a query.
				if (firstname == "Sources")
                {
                    if (1 == qa.NumberOfSegments)
                    {
                        e.Result = CreateResult().WithRecordSet(GetSourcesRS());
                        e.Complete();
                    }
					else
                    {
						throw new NotImplementedException("R5268-10: TODO: dispatch to sources!");
					}
				}
				else if(LookupSource(firstname, out SourceEntry entry))
				{
					// Dispatch returns without waiting; QueryComplete receives the finished task
					// and the first segment when the source answers.
					QuerySource(entry, nested).ContinueWith(t => QueryComplete(e, t, firstname));
				}
				else
                    throw new ArgumentException("E4109-04: MI manager path " + firstname.Quote() + " was not accepted.");
            }
            return true;
        }

		bool LookupSource(string firstname, out SourceEntry entry)
		{
			lock(_syncroot)
				return _sources.TryGetValue(firstname, out entry);
		}

		#region Query collection of sources
		Task<MIResult> QuerySources(MIQuery query)
        {
			return
			Task.WhenAll(GetEntries().Select(s => QuerySource(s, query)).ToArray())
				.ContinueWith(t =>
				{
					var result = CreateResult();
					if (t.Exception == null)
						result = result.WithNestedResults(t.Result);
					return result;
				});
        }

        async Task<MIResult> QuerySource(SourceEntry entry, MIQuery query)
        {
			return
			entry.Source is IMISource source ?
			await source.Query(query) :
			CreateResult().WithErrorMessage("W4097-24: source [" + entry + "] was not supported.");
		}
		#endregion
		#region Query collection metadata items
		/// <summary>
		/// Gives a snapshot of the current process: its id, user, a GC heap figure taken without
		/// forcing a collection, the command line, the entry assembly path (null when there is
		/// none) and this type's assembly-qualified name.
		/// </summary>
		MIRecordSet GetProcessRS()
        {
            MIProcess	process = new MIProcess() {
							ProcessIdentifier = Process.GetCurrentProcess().Id,
                            DomainName = Environment.UserDomainName,
                            UserName = Environment.UserName,
                            GCMemory = GC.GetTotalMemory(false),

							CommandLine  = Environment.CommandLine,
							EntryAssembly= System.Reflection.Assembly.GetEntryAssembly()?.Location,
							Implementation = GetType().AssemblyQualifiedName };

            return MIRecordSetFactory.CreateSelf(process);
        }

		MIRecordSet GetCollectionRS()
		{
			return MIRecordSetFactory.CreateCollection(new MICollection[] { new MICollection("Sources") });
        }

        MIRecordSet GetSourcesRS()
        {
			// The tags are copied under the lock that ApplyParameters changes them under.
			lock (_syncroot)
				return MIRecordSetFactory.Create("Sources", GetEntries().Select(ConvertEntry).ToList());
        }
		#endregion

		#region Implementation
		SourceEntry LookupSource(string key)
		{
			SourceEntry entry;
			lock (_syncroot)
				if(!_sources.TryGetValue(key, out entry))
					throw new FileNotFoundException("E4096-10: MI source " + key.Quote() + " was not found.");
			return entry;
		}

		/// <summary>
		/// Tags are copied into a new list, and an entry without tags gives null.
		/// </summary>
		MIComponent ConvertEntry(SourceEntry argument) =>
			new MIComponent() { Key=argument.Key, TypeIdentifier=argument.Source.GetType().AssemblyQualifiedName, Tags=argument.Tags?.ToList() };
		#endregion

		#region Helper implementation
		/// <summary>
		/// For example, a source of type Probe whose hash code is 42 gets the key "Probe-42".
		/// </summary>
		static string DeriveComponentKey(object source)
			=> source.GetType().Name + "-" + source.GetHashCode();

		/// <summary>
		/// Returns a copy ordered by key, so callers can enumerate it without holding _syncroot.
		/// </summary>
		IEnumerable<SourceEntry> GetEntries()
        {
			lock (_syncroot)
				return _sources.Values.OrderBy(s => s.Key).ToList();
        }

		IEnumerable<string> GetSourceNames()
		{
            lock (_syncroot)
				return _sources.Keys.ToList();
        }
		#endregion

		#region SourceEntry
		/// <summary>
		/// Wraps one registered object with its key and tags. Key prefers a key given through
		/// parameters, otherwise it uses the derived key, which is computed once on first use.
		/// </summary>
		class SourceEntry
		{
			readonly Lazy<string> _key;
			string _givenkey;

			public string Key => _givenkey ?? _key.Value;

			public object Source { get; }

			public HashSet<string> Tags { get; private set; }

			public SourceEntry(object source)
            {
				Source = source ?? throw new ArgumentNullException();
				_key = new Lazy<string>(() => MIManager.DeriveComponentKey(Source));
            }

			/// <summary>
			/// Returns true when the key or tags changed, and null parameters change nothing.
			/// Otherwise the key becomes parameters.Key even when that is null, which falls back to
			/// the derived key. A non-empty tag set replaces the current tags, while a null or
			/// empty one sets Tags to null.
			/// </summary>
			public bool ApplyParameters(MISourceParameters parameters = null)
			{
				bool	changed = false;

				if (parameters != null)
				{
					if (_givenkey != parameters?.Key)
					{
						_givenkey = parameters.Key;
						changed = true;
					}

					HashSet<string> tags = parameters?.Tags;

					if (tags != null && 0 < tags.Count)
					{
						Tags?.Clear();
						Tags = Tags ?? new HashSet<string>();
						foreach (string tag in tags)
							Tags.Add(tag);
						changed = true;
					}
					else
					{
						// Clearing counts as a change only if there were tags before.
						changed |= Tags != null;
						Tags = null;
					}
				}
				return changed;
			}
		}
		#endregion
		#endregion
		#endregion
		#region Fields
		readonly Dictionary<object, SourceEntry> _entries;
        Dictionary<string, SourceEntry> _sources;
        readonly Lazy<string> _mid;
		string _givenmid;
		#endregion
	}
}
