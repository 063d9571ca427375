/*
 * Serves the WinFsp FileSystemBase callbacks by mapping paths and handles onto an
 * ICollectionManager. Each path is parsed into segments and resolved to one shared FspNode in a
 * tree, creating the node on first use; every lookup then wraps that node in a new FspDescriptor
 * registered both here and on the node. Name-based calls (GetSecurityByName, the target in Rename
 * and names that fail a check) open a descriptor and release it before returning, while Open and
 * CreateEx hand theirs to WinFsp as FileDesc until the Close callback releases it. Handle-based
 * calls cast FileDesc back to FspDescriptor and use its lazily opened stream, its directory
 * elements and its cached file info. Each call ends by passing its status or exception to
 * TraceAPI.
 */
using DORLERIA.Changes;
using DORLERIA.Changes.Collections;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using Common;
using Fsp;
using Fsp.Interop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace DORLERIA.Drivers.WinFSP;


/// <summary>
/// Provides a file system base class to be used by a concrete file system driver.
/// </summary>
internal class FspFileSystem : FileSystemBase
{
    #region Fields


    /// <summary>
    /// Lock object shared by OpenFileDescriptor and CloseFileDescriptor, so the node tree and the
    /// descriptor set are only changed under it.
    /// </summary>
    private readonly Object _syncroot;
    /// <summary>
    /// Nodes keyed by path segments; a node is added on the first lookup of its path, and
    /// CloseFileDescriptor leaves it in the tree after its last descriptor goes.
    /// </summary>
    private readonly Tree<FspNode> _nodes;
    /// <summary>
    /// Every descriptor opened by OpenFileDescriptor and not yet passed to CloseFileDescriptor.
    /// </summary>
    private readonly HashSet<FspDescriptor> _descriptors;
    /// <summary>
    /// Counter advanced with Interlocked by both the FspDescriptor and FspNode constructors, so
    /// their IDs come from one sequence and never repeat across either kind.
    /// </summary>
    internal static int _seed;

    /// <summary>
    /// Gets the underlying file system.
    /// </summary>
    public ICollectionManager Collections { get; }

    #endregion

    #region Constructors / Destructors.


    public FspFileSystem(ICollectionManager collections)
    {
        // The manager is required; every node, descriptor and rename below reaches storage through
        // it.
        Collections = collections ?? throw new ArgumentNullException(nameof(collections));
        _syncroot = new Object();
        _descriptors = [];
        _nodes = new Tree<FspNode>();
    }

    #endregion

    #region Private methods.

    /// <summary>
    /// Provides diagnostic tracing.
    /// </summary>
    private bool ShowAPI
    {
        get
        {
            // Checked on each call, so switching the trace flag on or off takes effect at once.
            return ClassTrace.IsTraceEnabled(typeof(AONFSPIOTraceFlag));
        }
    }

    private void Trace(bool condition, LogSeverity severity, string message, params object[] data)
    {
        // The instance itself goes into the header, so every message names the file system object
        // that logged it.
        if (condition)
            Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
    }

    private void Trace(bool condition, string message, params object[] data)
    {
        if (condition)
        {
            // Forwards at debug severity; the Warning overloads reuse the same path with warning
            // severity.
            Trace(condition, LogSeverity.debug, message, data);
        }
    }

    private void Warning(string message, params object[] data)
    {
        Trace(true, LogSeverity.warning, message, data);
    }

    private void Warning(bool condition, string message, params object[] data)
    {
        Trace(condition, LogSeverity.warning, message, data);
    }

    /// <summary>
    /// Traces API for diagnostics.
    /// </summary>
    /// <remarks>
    /// Logs the arguments and results of all outstanding file system operations (for 
    /// development only).
    /// </remarks>
    /// <param name="api"></param>
    /// <param name="fd"></param>
    /// <param name="filename"></param>
    /// <param name="error"></param>
    /// <param name="status"></param>
    /// <param name="message"></param>
    /// <param name="data"></param>
    private void TraceAPI(string api, FspDescriptor fd = null, string filename = null, Exception error = null, int status = 0, string message = null, params object[] data)
    {
        // The descriptor's normalized name wins over the raw name passed in, so calls that only
        // know a handle still log a path.
        filename = fd?.NormalizedName ?? filename;
        // An exception always makes the entry an error; otherwise the NT status decides, so a
        // successful call only appears when ShowAPI is on.
        var severity = error is not null ? LogSeverity.error : GetSeverityFromNtStatus(status);
        if (ShowAPI || severity > LogSeverity.information)
            Log.Create(severity)
                .WithHeader("M4645-22: {0,-20} {1,6} {2} {3,-40} {4} {5}", api, fd?.ID, status.ToString("X8"), filename, message,
                    error != null ? error.Message : null)
                .WithExceptionData(error)
                .WithData(data)
                .Submit();
    }

    private LogSeverity GetSeverityFromNtStatus(int status)
    {
        // Name-not-found and name-collision are routine results of lookups and creates, so they
        // are logged as warnings rather than errors; any other nonzero status is an error.
        return status switch
        {
            STATUS_OBJECT_NAME_NOT_FOUND or STATUS_OBJECT_NAME_COLLISION => LogSeverity.warning, // name not found and name collision!
            0 => LogSeverity.debug,
            _ => LogSeverity.error,
        };
    }

    private long ConvertOffset(ulong argument)
    {
        return (long)argument;
    }

    private int ConvertLength(uint argument)
    {
        return (int)argument;
    }

    /// <summary>
    /// Converts file create options.
    /// </summary>
    /// <param name="argument"></param>
    /// <returns></returns>
    private FileCreateOptions ConvertCreateOptions(uint argument)
    {
        // Each flag is one bit test on the raw create options; for example 0x1041 yields
        // DeleteOnClose, NonDirectory and Directory all true, while 0x40 yields only NonDirectory.
        return new FileCreateOptions()
        {
            DeleteOnClose = (argument & 0x1000u) != 0,
            NonDirectory = (argument & 0x40u) != 0,
            Directory = (argument & 0x1u) != 0
        };

    }

    private FspDescriptor ValidateFD(object argument)
    {
        // A plain cast: a null FileDesc comes back as null, and an object of any other type throws
        // InvalidCastException.
        return (FspDescriptor)argument;
    }


    #endregion

    #region Overrides of base class

    /// <summary>
    /// Gets called when an exception is handled by the Dispatcher.
    /// </summary>
    /// <remarks>
    /// For diagnositc tracing. Not reflected in all API calls yet.
    /// </remarks>
    /// <param name="ex"></param>
    /// <returns></returns>
    public override int ExceptionHandler(Exception ex)
    {
        return base.ExceptionHandler(ex);

    }


    /// <summary>
    /// Gets security information by name (complete path).
    /// </summary>
    public override Int32 GetSecurityByName(
        String FileName,
        out UInt32 FileAttributes/* or ReparsePointIndex */,
        ref Byte[] SecurityDescriptor)
    {
        Exception error = null;
        FspDescriptor fd = null;
        var status = 0;

        // Assigned before the try so the out parameter holds a value on every exit, including the
        // not-found return and thrown exceptions.
        FileAttributes = 0;

        try
        {
            // Every lookup registers a new descriptor on the file system and on its node; it is
            // released again in finally.
            fd = OpenFileDescriptor(FileName);

            // A name that resolves to no user-visible element is reported by status only; the
            // finally block still releases the temporary descriptor.
            if (!fd.IsExisting)
            {
                status = STATUS_OBJECT_NAME_NOT_FOUND;
                return status;
            }
            else
            {
                // Reading Info builds the attributes from the node's change, adding Archive when
                // the node was modified and Directory when the node is a directory.
                FileAttributes = fd.Info.FileAttributes;

                // The array is only replaced when the caller passed one in, so a null request is
                // left untouched.
                if (SecurityDescriptor is not null)
                {
                    // At least for now: assign the descriptor array.
                    SecurityDescriptor = fd.SecurityDescriptor;
                }
            }

            return status;
        }
        catch (Exception ex)
        {
            error = ex;

            // The exception is kept only so the finally block can trace it; it is rethrown
            // unchanged to WinFsp.
            throw;
        }
        finally
        {
            TraceAPI(nameof(GetSecurityByName), fd, FileName, error, status, "Attributes: " + FileAttributes.ToString("X4"));
            // The lookup descriptor never outlives this call, whether the name existed or not.
            if (fd is not null)
                CloseFileDescriptor(fd);
        }
    }

    public override Int32 GetVolumeInfo(
        out VolumeInfo VolumeInfo)
    {
        try
        {
            // Fixed figures are reported: 100,000,000 bytes free out of 200,000,000 total,
            // independent of the collections.
            VolumeInfo = default(VolumeInfo);
            VolumeInfo.FreeSize = 100_000_000;
            VolumeInfo.TotalSize = 200_000_000;

            return 0;
        }
        finally
        {
            TraceAPI(nameof(GetVolumeInfo));
        }
    }

    public override Int32 Open(
        String FileName,
        UInt32 CreateOptions,
        UInt32 GrantedAccess,
        out Object FileNode,
        out Object FileDesc,
        out Fsp.Interop.FileInfo FileInfo,
        out String NormalizedName)
    {
        Exception error = null;
        FspDescriptor fd = null;
        var options = ConvertCreateOptions(CreateOptions);
        var status = 0;

        // All out values are set before the try so they are assigned even when OpenFileDescriptor
        // throws.
        FileNode = null;
        FileDesc = null;
        FileInfo = default;
        NormalizedName = null;

        try
        {
            // Get the available file descriptor
            fd = OpenFileDescriptor(FileName);

            // For a missing name the out values stay null or default, the descriptor is released
            // and only the status reports the failure.
            if (fd.IsExisting)
            {
                // The descriptor stays registered until WinFsp calls Close with it; FileNode is
                // left null, so later callbacks reach the node only through this descriptor.
                FileDesc = fd;
                FileInfo = fd.Info;
                NormalizedName = fd.NormalizedName;
            }
            else
            {
                status = STATUS_OBJECT_NAME_NOT_FOUND;
                // Released at once because WinFsp receives no handle for a missing name and would
                // never close it.
                CloseFileDescriptor(fd);
            }

            return status;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;

        }
        finally
        {
            // The file info is logged even on failure, where it is still the default value.
            TraceAPI(nameof(Open), fd, FileName, error, status, "Options:" + CreateOptions.ToString("X8") + ", Access: " + GrantedAccess.ToString("X4"), FileInfo.ToDebugString());
        }
    }

    public override Int32 CreateEx(
        String FileName,
        UInt32 CreateOptions,
        UInt32 GrantedAccess,
        UInt32 FileAttributes,
        Byte[] SecurityDescriptor,
        UInt64 AllocationSize,
        IntPtr ExtraBuffer,
        UInt32 ExtraLength,
        Boolean ExtraBufferIsReparsePoint,
        out Object FileNode,
        out Object FileDesc,
        out Fsp.Interop.FileInfo FileInfo,
        out String NormalizedName)
    {
        Exception error = null;
        FspDescriptor fd = null;
        var options = ConvertCreateOptions(CreateOptions);
        var status = 0;

        FileNode = null;
        FileDesc = null;
        FileInfo = default;
        NormalizedName = null;

        try
        {
            fd = OpenFileDescriptor(FileName);

            if (fd.IsExisting)
            {
                // Already exists. fail.
                status = STATUS_OBJECT_NAME_COLLISION;
                // The collision leaves every out value null or default and releases the
                // descriptor, as Open does for a missing name.
                CloseFileDescriptor(fd);
            }
            else
            {
                // file does not exist. Do what you want with it (e.g creta an element or container).

                FileDesc = fd;
                NormalizedName = fd.NormalizedName;

                // Create throws an ApplicationException when the node's change kind is not
                // Template.any; with the directory flag it creates the directory through the
                // collections, otherwise it switches the descriptor to FileMode.CreateNew, marks
                // the node modified and defers opening the stream until first use.
                fd.Create(options.Directory, SecurityDescriptor);
                // The info is taken after Create runs, so it describes the created element.
                FileInfo = fd.Info;
            }

            return status;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;

        }
        finally
        {
            // The trace is labelled with the name Create, and the creation arguments travel as a
            // debug object in the data.
            TraceAPI(nameof(Create), fd, FileName, error, status, null, new { AllocationSize, FileAttributes, SecurityDescriptor, ExtraBuffer, ExtraLength, ExtraBufferIsReparsePoint }.ToDebugString());
        }
    }
    public override int Overwrite(object FileNode, object FileDesc, uint FileAttributes, bool ReplaceFileAttributes, ulong AllocationSize, out Fsp.Interop.FileInfo FileInfo)
    {

        var fd = ValidateFD(FileDesc);

        try
        {
            // Switching the mode to FileMode.Create and rebuilding the lazy stream means the next
            // stream access opens the file anew through OpenFile with that mode.
            fd.Overwrite();
            FileInfo = fd.Info;

            return 0;

        }
        finally
        {
            // There is no catch here, so an exception from Overwrite or Info is traced without its
            // error and then propagates.
            TraceAPI(nameof(Overwrite), fd);
        }

    }

    public override int Rename(object FileNode, object FileDesc, string FileName, string NewFileName, bool ReplaceIfExists)
    {
        Exception error = null;
        FspDescriptor fd = null;
        FspDescriptor targetFd = null;
        var status = 0;

        try
        {
            // These descriptors should be cached as Win FS would use the file node to associate these calls with regard to the current change.
            fd = ValidateFD(FileDesc);
            // The target is looked up with a temporary descriptor, released in finally; the source
            // descriptor belongs to WinFsp and stays open.
            targetFd = OpenFileDescriptor(NewFileName);

            if (targetFd.IsExisting)
            {
                if (!ReplaceIfExists)
                {
                    status = STATUS_OBJECT_NAME_COLLISION;
                    return status;
                }

                // Even with ReplaceIfExists an existing container is never replaced, and the
                // rename is refused with access denied.
                if (targetFd.IsContainer)
                {
                    status = STATUS_ACCESS_DENIED;
                    return status;
                }
            }

            // A null entry means the node's stats lookup found no collection behind the path, so
            // there is nowhere to write the rename.
            if (fd.Node.Entry == null)
            {
                Warning("R4647-16: node " + fd.Node.NormalizedName.Quote() + " has no associated collection.");
                status = STATUS_NOT_SUPPORTED;
                return status;
            }

            // Source and target must resolve to the same collection entry because both changes are
            // written to that one collection.
            if (fd.Node.Entry != targetFd.Node.Entry)
            {
                Warning("R4647-15: TODO: move between collections.");
                status = STATUS_NOT_SUPPORTED;
                return status;
            }

            var entry = fd.Node.Entry;

            // One unique time stamp is used for the renamed element's incarnation and change time.
            var time = UniqueTimeSource.GetUniqueTime();

            // Get source and target path only in virtual path space (after the target filesystem uri).
            var sourcepath = fd.Segments.Skip(entry.PresentationPath.Length).ToArray();
            // For example, with PresentationPath of length 2, target segments [m, docs, a, b.txt]
            // become [a, b.txt] inside the collection.
            var targetpath = targetFd.Segments.Skip(entry.PresentationPath.Length).ToArray();

            // We need the whole changeset so we make this call (could be MaximumDepth=0 as well since we only need the root element).
            var options = new ReadOptions
            {
                IncludeSelf = true,
                MaximumDepth = int.MaxValue,
                Path = sourcepath
            };

            // Reading and writing go through the entry's own IO rather than the manager, so paths
            // here are the collection-relative ones just computed.
            var collection = entry.FS.IO;

            var changeset = collection.Read(options);

            // With IncludeSelf the first element returned is the element at the source path
            // itself, carrying its whole subtree.
            var source = changeset.Elements.FirstOrDefault();

            if (source is null)
            {
                throw new FileNotFoundException("E4647-17: source element was not found.");
            }

            Change rename = null;

            // The nested change is built from the innermost name out. For targetpath [x, y, z], the
            // source is renamed to z, then wrapped in y and then in x, with the ancestors as
            // Template.invalid elements.
            foreach (var name in targetpath.Reverse())
            {
                if (rename is null)
                    rename = source.WithName(name).WithIncarnation(time).WithChangeTime(time);
                else
                    rename = ChangeSetFactory.Any(name, Template.invalid).WithElement(rename);
            }

            // The delete of the old path goes into the same changeset as the renamed copy, so both
            // reach the collection in a single Write call.
            var delete = ChangeSetFactory.Delete(options.Path);

            var smallset = ChangeSetFactory.CreateChangeSet();

            smallset = smallset.WithElement(rename);
            smallset = smallset.WithElement(delete);

            Trace(true, LogSeverity.pimp, "M4647-19: FSP method RENAME " + entry.CollectionURI + " (" + sourcepath.ToRootedPath() + " -> " + targetpath.ToRootedPath() + ")");

            // The changeset returned by Write is stored back into smallset.
            smallset = collection.Write(smallset);

            // Invalidate changes.
            fd.Node.InvalidateChange();
            targetFd.Node.InvalidateChange();

            return status;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;

        }
        finally
        {
            TraceAPI(nameof(Rename), fd, null, error, 0, NewFileName);
            // The target descriptor is released even when a check returned early or Write threw.
            if (targetFd is not null)
                CloseFileDescriptor(targetFd);
        }
    }

    public override Int32 CanDelete(
        Object FileNode,
        Object FileDesc,
        String FileName)
    {
        var status = 0;
        FspDescriptor fd = null;

        try
        {
            // Succeeds for any descriptor; the only failure is a FileDesc that is not an
            // FspDescriptor, which throws from the cast.
            fd = ValidateFD(FileDesc);

            return status;
        }
        catch (Exception)
        {
            throw;

        }
        finally
        {
            TraceAPI(nameof(CanDelete), fd, null, null, status, FileName);
        }
    }

    public override void Cleanup(
        Object FileNode,
        Object FileDesc,
        String FileName,
        UInt32 Flags)
    {
        FspDescriptor fd = null;
        // The CleanupDelete bit in Flags is what asks for deletion at this cleanup.
        var deleteOnClose = (Flags & CleanupDelete) != 0;

        try
        {
            fd = ValidateFD(FileDesc);

            if (deleteOnClose)
            {
                // Setting the flag also invalidates the cached file info, so the descriptor's next
                // Info is rebuilt.
                fd.SetDeleteOnClose();
            }

            // Cleanup deletes the element through the node when delete-on-close is set, or else
            // flushes the stream and clears the modified flag when the node was modified; in both
            // cases the node's change is invalidated afterwards.
            fd.Cleanup();
        }
        finally
        {
            TraceAPI(nameof(Cleanup), fd, null, null, 0, "Flags: " + Flags.ToString("X4"));
        }
    }

    public override void Close(
        Object FileNode,
        Object FileDesc)
    {
        FspDescriptor fd = null;
        Exception error = null;

        try
        {
            if (FileDesc is FspDescriptor desc)
            {
                fd = desc;
            }
            else
            {
                // A handle of the wrong type raises here, but the catch below only records it, so
                // Close never throws to WinFsp.
                throw new ArgumentException("E4647-06: bad file descriptor.");
            }

            // Removes the descriptor from the file system and from its node; calling it twice for
            // one descriptor logs a warning instead of failing.
            CloseFileDescriptor(fd);
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            TraceAPI(nameof(Close), fd, null, error);
        }
    }

    public override int GetSecurity(
        Object FileNode,
        Object FileDesc,
        ref Byte[] SecurityDescriptor)
    {
        var status = 0;
        Exception error = null;
        FspDescriptor fd = null;

        try
        {
            fd = ValidateFD(FileDesc);

            // The descriptor's stored array is set only by Create, so it is the one supplied to
            // CreateEx when this handle came from there.
            SecurityDescriptor = fd.SecurityDescriptor;

            return status;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;

        }
        finally
        {
            TraceAPI(nameof(GetSecurity), fd, null, error, status);
        }

    }

    /// <summary>
    /// Gets info about a file with a bias on the node instance.
    /// </summary>
    public override Int32 GetFileInfo(
        Object FileNode,
        Object FileDesc,
        out Fsp.Interop.FileInfo FileInfo)
    {
        Exception error = null;
        FspDescriptor fd = null;

        FileInfo = default;

        try
        {
            fd = ValidateFD(FileDesc);

            // Info is rebuilt when it was invalidated or when the node's change was reread after
            // the descriptor last took its time stamp; otherwise the cached value is returned.
            FileInfo = fd.Info;

            return STATUS_SUCCESS;


        }
        catch (Exception ex)
        {
            error = ex;
            throw;
        }
        finally
        {
            TraceAPI(nameof(GetFileInfo), fd, null, error, 0, "Attributes: " + FileInfo.FileAttributes.ToString("X4"), FileInfo.ToDebugString());
        }
    }

    public override Int32 SetFileSize(
        Object FileNode,
        Object FileDesc,
        UInt64 NewSize,
        Boolean SetAllocationSize,
        out Fsp.Interop.FileInfo FileInfo)
    {
        var status = 0;
        Exception error = null;
        FspDescriptor fd = null;

        FileInfo = default;

        try
        {
            fd = ValidateFD(FileDesc);

            // The current info of the descriptor is returned; NewSize and SetAllocationSize reach
            // only the trace.
            FileInfo = fd.Info;


            return status;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;


        }
        finally
        {
            TraceAPI(nameof(SetFileSize), fd, null, error, 0, null, new { NewSize, SetAllocationSize, FileInfo }.ToDebugString());
        }
    }

    public override int Flush(Object FileNode, Object FileDesc, out Fsp.Interop.FileInfo FileInfo)
    {
        var status = 0;
        Exception error = null;

        FspDescriptor fd = null;

        FileInfo = default;

        try
        {
            fd = ValidateFD(FileDesc);
            // Flushing goes through the lazy stream, so a handle whose stream was never used opens
            // it here first.
            fd.Flush();
            FileInfo = fd.Info;

            return status;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;
        }
        finally
        {
            TraceAPI(nameof(Flush), fd, null, error, status, null, new { FileInfo }.ToDebugString());
        }

    }

    /// <summary>
    /// Enumerates directory entry.
    /// </summary>
    /// <param name="FileNode"></param>
    /// <param name="FileDesc"></param>
    /// <param name="Pattern">Not supported yet for File-SPIO</param>
    /// <param name="Marker">the name of a direcotry nad files that should be enumerated next.</param>
    /// <param name="Context"></param>
    /// <param name="FileName"></param>
    /// <param name="FileInfo"></param>
    /// <returns></returns>
    public override bool ReadDirectoryEntry(Object FileNode, Object FileDesc, String Pattern, String Marker, ref Object Context, out String FileName, out Fsp.Interop.FileInfo FileInfo)
    {
        var status = false;
        // The cast is outside the try, so a bad FileDesc throws before FileName and FileInfo are
        // set.
        FspDescriptor fd = ValidateFD(FileDesc);
        var position = 0;

        FileName = null;
        FileInfo = default;

        try
        {
            // Search position.
            switch (Context)
            {
                // After the first entry WinFsp passes back the boxed index stored below, so
                // continued enumeration skips the marker search.
                case int index:
                    position = index;
                    break;
                default:
                    // Without a context the marker is the last name already returned; enumeration
                    // resumes just after it, and a marker not found among the elements restarts at
                    // 0.
                    if (Marker is not null)
                    {
                        // Elements is a lazy read of the directory's direct children (depth 0),
                        // taken once per descriptor until Invalidate runs, so every call here sees
                        // the same array.
                        for (int n = 0; n < fd.Elements.Length; ++n)
                        {
                            if (fd.Elements[n].Name == Marker)
                            {
                                position = n + 1;
                                break;
                            }
                        }
                    }
                    else
                    {
                        position = 0;
                    }
                    break;
            }

            // Attract element data
            if (position < fd.Elements.Length)
            {
                (var name, var info) = fd.ReadElementInfo(position);

                // For elements [a, b, c] and Marker "b": position is 2, c is returned and Context
                // becomes 3; the next call finds 3 not below 3 and returns false, which ends the
                // enumeration.
                FileName = name;
                FileInfo = info;

                // context object carries the position
                Context = position = ++position;
                status = true;
            }

        }
        catch (Exception)
        {
            throw;
        }

        return status;
    }

    /// <summary>
    /// Reads bytes from a file (blocking)
    /// </summary>
    /// <param name="FileNode"></param>
    /// <param name="FileDesc"></param>
    /// <param name="Buffer"></param>
    /// <param name="Offset"></param>
    /// <param name="Length"></param>
    /// <param name="BytesTransferred"></param>
    /// <returns></returns>
    public override Int32 Read(
        Object FileNode,
        Object FileDesc,
        IntPtr Buffer,
        UInt64 Offset,
        UInt32 Length,
        out UInt32 BytesTransferred)
    {
        var status = 0;
        Exception error = null;
        int bytesrequested = ConvertLength(Length);
        var position = ConvertOffset(Offset);
        FspDescriptor fd = null;
        int count = 0;

        BytesTransferred = 0;

        try
        {
            fd = ValidateFD(FileDesc);

            // Reading a name with no user-visible element fails here, before the stream is opened.
            if (!fd.IsExisting)
            {
                throw new FileNotFoundException("E4646-11: file not found.");
            }

            var stream = fd.Stream;

            // An offset past the end throws, while an offset equal to the length gives a zero-byte
            // read that still returns success.
            if (stream.Length < position)
            {
                throw new EndOfStreamException();
            }

            stream.Position = position;

            // The request is clipped to the bytes left; for example Length 4096 at offset 1000 of
            // a 1500-byte stream asks for 500.
            bytesrequested = (int)Math.Min(bytesrequested, stream.Length - position);

            var bytes = new byte[bytesrequested]; // consider buffered reads.
            // Read may return fewer bytes than asked, so only count bytes are copied to the native
            // buffer and reported.
            count = stream.Read(bytes, 0, bytesrequested);

            Marshal.Copy(bytes, 0, Buffer, count);


            return status = STATUS_SUCCESS;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;


        }
        finally
        {
            // Set in finally so the out value is assigned on every exit, holding 0 when the read
            // threw before completing.
            BytesTransferred = (uint)count;
            TraceAPI(nameof(Read), fd, null, error, status, "BytesRequested: " + bytesrequested + ", BytesReceived: " + count);
        }
    }

    /// <summary>
    /// Writes bytes into a file.
    /// </summary>
    /// <param name="FileNode"></param>
    /// <param name="FileDesc"></param>
    /// <param name="Buffer"></param>
    /// <param name="Offset"></param>
    /// <param name="Length"></param>
    /// <param name="WriteToEndOfFile"></param>
    /// <param name="ConstrainedIo"></param>
    /// <param name="BytesTransferred"></param>
    /// <param name="FileInfo"></param>
    /// <returns></returns>
    public override Int32 Write(
        Object FileNode,
        Object FileDesc,
        IntPtr Buffer,
        UInt64 Offset,
        UInt32 Length,
        Boolean WriteToEndOfFile,
        Boolean ConstrainedIo,
        out UInt32 BytesTransferred,
        out Fsp.Interop.FileInfo FileInfo)
    {
        var status = 0;
        var fd = ValidateFD(FileDesc);
        var length = ConvertLength(Length);
        var position = ConvertOffset(Offset);
        Exception error = null;

        BytesTransferred = 0;
        FileInfo = default;

        try
        {
            // ConstrainedIo is not used; the data goes to the file end with WriteToEndOfFile, else
            // to Offset.
            var bytes = new byte[length];
            // The native buffer is copied into a managed array first because the stream writes
            // from byte arrays.
            Marshal.Copy(Buffer, bytes, 0, length);

            var stream = fd.Stream;
            // WriteToEndOfFile ignores Offset and appends at the current stream length; otherwise
            // writing starts at Offset.
            stream.Position = WriteToEndOfFile ? stream.Length : position;
            stream.Write(bytes, 0, length);

            FileInfo = fd.Info;
            BytesTransferred = (uint)length;

            // Marking the node modified makes later info carry the Archive bit and makes Cleanup
            // flush the stream and invalidate the node's change.
            fd.Node.SetModified(true);
        }
        catch (CollectionNotAvailableException ex)
        {
            // Maps internal errors from collections.
            status = STATUS_ACCESS_DENIED;
            // An unavailable collection is turned into an access-denied status and returned, not
            // thrown, so BytesTransferred stays 0.
            error = ex;
        }
        catch (Exception ex)
        { 
            error = ex;
            throw;
        }
        finally
        {
            TraceAPI(nameof(Write), fd, null, error, status);
        }

        return status;


    }
    #endregion



    #region File System access features.

    private FspDescriptor OpenFileDescriptor(string filename)
    {
        FspNode node;
        // Parsing happens outside the lock; only the tree lookup and registration need it.
        var segments = PathBuilder.Parse(filename).ToArray();
        FspDescriptor descriptor = null;

        lock (_syncroot)
        {
            // Lookup and insert under one lock ensure that concurrent opens of the same path share
            // a single node.
            if ((node = _nodes.Get(segments)) == null)
            {
                node = new(this, segments);
                _nodes.Set(segments, node);
            }

            // A new descriptor per call; its constructor only sets up lazy stream and element
            // reads, so no storage access happens while the lock is held.
            descriptor = new(node);
            _descriptors.Add(descriptor);

            node.AddDescriptor(descriptor);
        }

        return descriptor;
    }

    private void CloseFileDescriptor(FspDescriptor fd)
    {
        lock (_syncroot)
        {
            // The node is only touched when the descriptor was still registered, so a second close
            // does not affect the node's descriptor set.
            if (_descriptors.Remove(fd))
            {
                if (fd.Node.RemoveDescriptor(fd))
                {
                    return;
                }
            }
            else
                Warning("E4647-07: file descriptor was not removed.");

        }
    }

    #endregion

}
