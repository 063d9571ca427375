using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using Common;
using Fsp.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DORLERIA.Drivers.WinFSP;

/// <summary>
/// Files system node (necesary to connect the data from the multithreaded file system).
/// </summary>
internal class FspNode
{
    /// <summary>
    /// Guards _change, _entry, _kind and WasModified.
    /// </summary>
    private readonly object _syncroot = new();
    private readonly Lazy<string> _name;
    private readonly Lazy<string> _path;
    private Collections.ICollectionManagerEntry _entry;

    /// <summary>
    /// Gets the collcetion manager entry referenced by the node.
    /// </summary>
    public Collections.ICollectionManagerEntry Entry
    {
        get
        {
            return GetEntry();
        }

    }

    private Change _change;
    private Template _kind;

    public Change Change
    {
        get
        {
            return GetChange();
        }
    }
    /// <summary>
    /// This set has no lock of its own; it is changed only under the file system's _syncroot.
    /// </summary>
    private HashSet<FspDescriptor> Descriptors { get; }

    /// <summary>
    /// Gets a time stamp when the node was last modified.
    /// </summary>
    public DateTime LastModified { get; private set; }

    public int ID { get; }
    /// <summary>
    /// Normal name of the node (as a rooted path).
    /// </summary>
    public string NormalizedName => _name.Value;
    public string[] Segments { get; }
    public FspFileSystem Parent { get; }

    /// <summary>
    /// Gets the combined name of the current node.
    /// </summary>
    public string Path
    {
        get
        {
            return _path.Value;
        }
    }

    /// <summary>
    /// Gets a value indicating if the node was modified on the handle,
    /// </summary>
    public bool WasModified { get; private set; }

    /// <summary>
    /// Gets the kind of a DORLERIA change element.
    /// </summary>
    public Template Kind
    {
        get
        {
            return _kind;
        }
    }

    /// <summary>
    /// Gets a value indicating if the node is a directory.
    /// </summary>
    public bool IsDirectory
    {
        get
        {
            return Kind == Template.directory || Kind == Template.root;
        }
    }

    public FspNode(FspFileSystem parent, IEnumerable<string> segments)
    {
        Parent = parent;
        Segments = segments.ToArray();
        Descriptors = [];
        // The ID comes from the counter shared with descriptors.
        ID = Interlocked.Increment(ref FspFileSystem._seed);
        // For segments [a, b], the name is "\a\b".
        _name = new(() => "\\" + string.Join("\\", Segments));
        _path = new(() => Segments.ToRootedPath());
    }

    #region Private members;



    private bool Verbose => false;

    private void Trace(bool condition, string message, params object[] data)
    {
        if (condition)
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
    }

    private void Warning(string message)
    {
        Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).Submit();
    }

    #endregion

    public void AddDescriptor(FspDescriptor argument)
    {
        Descriptors.Add(argument);
    }

    public bool RemoveDescriptor(FspDescriptor argument)
    {
        Descriptors.Remove(argument);
        // Returns true once the last descriptor is gone.
        return Descriptors.Count == 0;
    }

    public void Delete(FspDescriptor requestor)
    {
        Trace(Verbose, "M4647-12: @Delete " + NormalizedName.Quote());

        Parent.Collections.Delete(Path);
    }

    public void SetModified(bool ismodified)
    {
        lock (_syncroot)
        {
            if (WasModified != ismodified)
            {
                WasModified = ismodified;
            }
        }

    }

    public void SetKind(Template kind)
    {
        lock (_syncroot)
        {
            // Kinds that are not user-visible are rejected before the current kind is checked.
            if (kind.IsUserVisible() == false)
                throw new ArgumentException("E4932-04: node template unsupported.");

            // The kind can be set once, and only from undefined or any; any later call throws.
            switch (_kind)
            {
                case Template.undefined:
                case Template.any:

                    _kind = kind;
                    break;

                default:
                    throw new InvalidOperationException("E4932-05: node template already.");
            }

        }
    }

    /// <summary>
    /// Invalidates the change to reread data when necessary.
    /// </summary>
    internal void InvalidateChange()
    {
        lock (_syncroot)
        {
            // Clearing both makes the next Change or Entry access re-read them through GetStats.
            _change = null;
            _entry = null;
        }


    }

    /// <summary>
    /// Gets the change item from the file system using a lazy pattern.
    /// </summary>
    /// <remarks>
    /// Change is temporarily invalidated when children of the node are added/removed.
    /// </remarks>
    /// <returns></returns>
    private Change ValidateChange()
    {
        lock (_syncroot)
        {
            // Invalidate change as soon as children are added/removed.
            if (_change == null)
            {
                var time = DateTime.UtcNow;

                // GetStats fills _entry even when it returns null.
                var change = Parent.Collections.GetStats(out _entry, Segments);

                if (change is not null)
                {
                    _change = change;
                }
                else
                {
                    // A Template.any change marks a path that does not exist; descriptors treat it
                    // as not existing.
                    _change = ChangeSetFactory.Any(Segments.Last(), Template.any);
                }

                // The read's start time is recorded so that descriptors know to rebuild cached
                // info created before this re-read.
                LastModified = time;
                _kind = _change.Kind;

            }
            return _change;
        }
    }

    private Collections.ICollectionManagerEntry GetEntry()
    {
        // _entry is only filled in by ValidateChange, so the change must be validated first.
        lock (_syncroot)
        {
            ValidateChange();
            return _entry;
        }
    }

    public Change GetChange()
    {
        return ValidateChange();
    }


    public FileInfo GetInfo()
    {
        return GetChange().ToFileInfo();
    }

}
