using DORLERIA.Changes;
using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using Common;
using Fsp;
using Fsp.Interop;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using DORLERIA.Changes.Collections;

namespace DORLERIA.Drivers.WinFSP;

/// <summary>
/// Instance data for an open file system element, container, directory, or symbolic object.
/// </summary>
internal sealed class FspDescriptor : IDisposable
{
    /// <summary>
    /// Guards _isvalidinfo and _info together, so concurrent callbacks never see the flag and the
    /// cached info out of step.
    /// </summary>
    private readonly object _syncroot = new();

    /// <summary>
    /// The ID comes from the same counter the nodes use, so descriptor and node IDs never collide
    /// in trace output.
    /// </summary>
    public FspDescriptor(FspNode node)
    {
        Node = node ?? throw new ArgumentNullException(nameof(node));

        ID = Interlocked.Increment(ref FspFileSystem._seed);

        // This only sets up the lazy stream and element list; nothing is read from the collection
        // until first use.
        Invalidate();
    }

    public Change Change => Node.Change;

    public bool DeleteOnClose { get; private set; }

    /// <summary>
    /// The child listing is read once per Invalidate call; later changes to the directory are not
    /// seen until Invalidate runs again.
    /// </summary>
    public Change[] Elements
    {
        get
        {
            return _elements.Value;
        }
    }
    private Lazy<Change[]> _elements;

    /// <summary>
    /// The stream is opened on first access using whatever Mode holds at that moment, so Mode must
    /// be set before Stream is touched.
    /// </summary>
    private Lazy<Stream> _stream;

    public int ID { get; }

    public Fsp.Interop.FileInfo Info
    {
        get
        {
            return ValidateFileInfo();
        }
    }
    private Fsp.Interop.FileInfo _info;
    private bool _isvalidinfo;

    /// <summary>
    /// True is the change element is a container.
    /// </summary>
    public bool IsContainer
    {
        get
        {
            return Change.Kind.IsContainer();
        }
    }

    public bool IsExisting
    {
        get
        {
            return Change.Kind.IsUserVisible();
        }
    }

    public FileMode Mode { get; set; }

    public FspNode Node { get; }

    /// <summary>
    /// Gets the normal form of the path.
    /// </summary>
    public string NormalizedName
    {
        get
        {
            return Node.NormalizedName;
        }
    }

    public FspFileSystem Parent
    {
        get
        {
            return Node.Parent;
        }
    }

    public string Path
    {
        get
        {
            return Node.Path;
        }
    }

    public string[] Segments
    {
        get
        {
            return Node.Segments;
        }
    }
    public Stream Stream
    {
        get
        {
            return _stream.Value;
        }
    }
    /// <summary>
    /// Gets a value indicating if the descriptor was cleaned up.
    /// </summary>
    public bool WasCleanedUp
    {
        get; private set;
    }

    ///<summary>
    /// Signals updetes to the target cache.
    /// </summary>
    public DateTime LastUpdated
    {
        get; private set;
    }
    public byte[] SecurityDescriptor
    {
        get; private set;
    }


    #region Private methods.

    private bool Verbose => false;

    private void Trace(bool condition, string message)
    {
        if (condition)
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
    }

    private void Warning(string message)
    {
        Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).Submit();
    }

    /// <summary>
    /// With fornode set, the directory bit comes from the node's kind, not from the change. Times
    /// and size are filled only for user-visible kinds; otherwise they stay zero.
    /// </summary>
    private Fsp.Interop.FileInfo ConvertChange(Change change, bool fornode = false)
    {

        var info = new Fsp.Interop.FileInfo();

        if (fornode)
        {
            info.FileAttributes = (uint)(Node.IsDirectory ? FileAttributes.Directory : 0);
        }
        else
        {
            info.FileAttributes = (uint)(change.Kind.IsContainer() ? FileAttributes.Directory : 0);
        }

        if (change.Kind.IsUserVisible())
        {
            info.CreationTime = ConvertTime(change.Incarnation ?? DateTime.MinValue);
            info.ChangeTime = ConvertTime(change.ChangeTime ?? DateTime.MinValue);
            info.LastWriteTime = info.ChangeTime;
            info.LastAccessTime = info.ChangeTime;

            if (change.Content is IStreamContent sc)
            {
                info.FileSize = (ulong)(sc.FileSize ?? default);
            }

        }

        return info;
    }

    /// <summary>
    /// Dates before 2000-01-01 are raised to that date. For example, DateTime.MinValue, used above
    /// for a missing time, becomes 2000-01-01, which ToFileTimeUtc can convert; it throws for dates
    /// before 1601.
    /// </summary>
    private ulong ConvertTime(DateTime argument)
    {
        var mindate = new DateTime(2000, 1, 1);

        if (argument < mindate)
        {
            argument = mindate;
        }

        return (ulong)argument.ToFileTimeUtc();
    }

    private void InvalidateFileInfo()
    {
        lock (_syncroot)
        {
            _isvalidinfo = false;
        }
    }

    /// <summary>
    /// Checks if a validation needs to take place.
    /// </summary>
    private Fsp.Interop.FileInfo ValidateFileInfo()
    {
        lock (_syncroot)
        {
            if (!_isvalidinfo || LastUpdated < Node.LastModified)
            {
                _isvalidinfo = true;

                _info = ConvertChange(Change, true);

                // The directory bit is cleared here and added again below from the node's kind on
                // every call, so it follows the node even while the cached info is reused.
                _info.FileAttributes &= ~(uint)FileAttributes.Directory;

                // LastUpdated only advances for existing elements that are not pending delete; for
                // any other element each call rebuilds the info.
                if (IsExisting && !DeleteOnClose)
                {
                    LastUpdated = Node.LastModified;

                    // Hack change the size information in file info.
                    if (_stream.IsValueCreated)
                    {
                        _info.FileSize = (ulong)(_stream.Value.Length);
                    }
                }
            }

            // The Archive bit is added while the node holds unsaved modifications.
            if (Node.WasModified)
            {
                _info.FileAttributes |= (uint)FileAttributes.Archive;
            }

            // Dynamically reset directory bit.
            if (Node.IsDirectory)
            {
                _info.FileAttributes |= (uint)FileAttributes.Directory;
            }
        }

        return _info;
    }

    /// <summary>
    /// MaximumDepth 0 limits the read to the direct children of this path.
    /// </summary>
    private Change[] ValidateElements()
    {
        var options = new ReadOptions(Segments)
        {
            MaximumDepth = 0
        };

        return Parent.Collections.Read(options).Elements.ToArray();
    }

    /// <summary>
    /// The lazies are replaced, so the next access to Stream or Elements reopens or rereads using
    /// the current Mode.
    /// </summary>
    private void Invalidate()
    {
        _stream = new(() => ValidateStream());
        _elements = new(() => ValidateElements());
        InvalidateFileInfo();
    }

    private Stream ValidateStream()
    {
        var parameters = new FileOpenParameters
        {
            Mode = Mode,
            Access = FileAccess.ReadWrite
        };

        // This blocks on the asynchronous open; a failure surfaces as an AggregateException from
        // Result.
        return Parent.Collections.OpenFile(Segments, parameters).Result;

    }



    #endregion

    #region Public API.

    /// <summary>
    /// Reads an element info without the need for a file handle.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public (string name, Fsp.Interop.FileInfo info) ReadElementInfo(int index)
    {
        // The index must lie within Elements; ReadDirectoryEntry checks the bound before calling.
        var element = Elements[index];
        return (element.Name, ConvertChange(element));
    }

    /// <summary>
    /// Sets delete on close (sets desciptor delete bit).
    /// </summary>
    public void SetDeleteOnClose()
    {
        if (DeleteOnClose == false)
        {
            Trace(Verbose, "W4646-15: @SetDeleteOnClose: set " + Path.Quote() + " delete on close ...");
            DeleteOnClose = true;
            InvalidateFileInfo();
        }
    }

    /// <summary>
    /// Cleans up the descriptor and disposes its stream if it was opened.
    /// </summary>
    /// <remarks>
    /// The problem concerning cleanup/close is that cleanup can be called several times for a descriptor leaving the node and all descriptors dirty after
    /// a file has been deleted.
    /// </remarks>
    public void Dispose()
    {
        Close();
    }

    /// <summary>
    /// This can be called repeatedly. The delete flag is cleared after the delete and the modified
    /// flag after the flush, so a second call repeats neither step.
    /// </summary>
    public void Cleanup()
    {
        var invalidate = false;

        if (WasCleanedUp == false)
        {
            WasCleanedUp = true; // Seal descriptor.
        }

        if (DeleteOnClose == true)
        {
            // The delete runs before the flag is cleared, so if Delete throws, the flag stays set
            // and the next cleanup tries again.
            Node.Delete(this);
            DeleteOnClose = false;
            invalidate = true;
        
        }
        else if (Node.WasModified)
        {
            // no need to reset the modified flag if we remove the object!
            Stream.Flush();
            // The flag is cleared only after Flush returns, so a failed flush leaves the node
            // marked as modified.
            Node.SetModified(false);
            invalidate = true;
        }

        // WinFSP does not release the cleanup so we have to manually invalidate the node change
        if (invalidate)
        {
            // Forces the node to re-read its change and entry from the collection on next access.
            Node.InvalidateChange();
        }
    }

    public void Close()
    {
        Cleanup();

        // The stream is disposed only if it was opened, so closing never opens a stream just to
        // dispose it.
        if (_stream.IsValueCreated)
        {
            _stream.Value.Dispose();
        }

    }

    public void Overwrite()
    {
        // Create mode truncates. Invalidate makes the next Stream access reopen with this mode.
        Mode = FileMode.Create;
        Invalidate(); // invalidate the descriptor so that the new file is created.
    }

    /// <summary>
    /// This is only valid while the node is a placeholder (Template.any); otherwise it throws. A
    /// directory is created right away. A file is opened with CreateNew only when Stream is first
    /// accessed.
    /// </summary>
    public void Create(bool createdirectory, byte[] securitydescriptor)
    {
        if (Change.Kind == Template.any)
        {
            SecurityDescriptor = securitydescriptor;

            if (createdirectory)
            {
                Trace(Verbose, "M4647-23: create directory " + NormalizedName.Quote() + " ...");

                Parent.Collections.CreateDirectory(Path);
            }
            else
            {
                // Create the stream.
                Trace(Verbose, "M4647-22: create file " + NormalizedName.Quote() + " ...");
                Mode = FileMode.CreateNew;
                // Marking the node as modified makes Cleanup flush the new file and makes the info
                // carry the Archive bit.
                Node.SetModified(true);
                Invalidate();
            }

            Node.InvalidateChange();

            return;
        }

        throw new ApplicationException("E4646-10: object exists.");
    }

    public void Flush() => Stream.Flush();
    #endregion

}
