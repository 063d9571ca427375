/*
 * Keeps an in-memory chain of account blocks and checks each block as it arrives. The first block
 * must be the genesis block, with exactly one manifest record carrying a public key; every later
 * block must name the previous block's digest. Each public block operation opens a BlockContext,
 * which takes the monitor on _syncroot and records whether the block came from storage; disposing
 * the context releases the monitor. AddBlock uses State to choose between first-block and
 * subsequent-block acceptance, and both paths end in InsertBlock, which appends the entry, moves
 * the last-entry pointer and hands the block's records to the accumulator.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;

namespace MIBEVIA.Services
{
    public class AccountBook
    {
        #region fields

        /// <summary>
        /// Lock shared by every BlockContext, HasUnsavedBlocks and GetBalance.
        /// </summary>
        private readonly object _syncroot = new();
        /// <summary>
        /// Entries in the order they were accepted, so a GetBlock index is the entry's position
        /// here; only InsertBlock appends to it.
        /// </summary>
        private readonly List<BlockEntry> _blocks = new();
        /// <summary>
        /// Receives the records of each inserted block through WithRecords; GetBalance reads its
        /// amounts under _syncroot.
        /// </summary>
        private readonly BalanceAccumulator _accumulator;

        /// <summary>
        /// Set only by AcceptFirstBlock, so non-null means a genesis block was accepted, which is
        /// what CanTransfer reports.
        /// </summary>
        private ManifestRecord? _manifest;

        /// <summary>
        /// Most recent entry; a new block's Previous must match its ID.
        /// </summary>
        private BlockEntry? _lastentry;

        #endregion

        #region ctors

        /// <summary>
        /// Starting in Initial sends the first AddBlock call down the genesis path.
        /// </summary>
        public AccountBook()
        {
            State = new Initial();
            _accumulator = new BalanceAccumulator();
        }

        #endregion

        #region properties

        public PublicKey? AccountPublicKey { get; private set; }
        public bool CanTransfer => IsManifestAvailable;
        /// <summary>
        /// Non-null only while a BlockContext holds the lock; InsertBlock reads its IsPersisted
        /// flag and SetState requires it to be set.
        /// </summary>
        private BlockContext? Context { get; set; }
        public bool IsManifestAvailable => _manifest != null;
        /// <summary>
        /// Blocks added with ispersisted false count as unsaved until SetPersisted marks their
        /// entries.
        /// </summary>
        public bool HasUnsavedBlocks { get { lock (_syncroot) return _blocks.Any(b => !b.IsPersisted); } }
        /// <summary>
        /// Yields 0 both when no block exists and after the genesis block, whose sequence must be
        /// 0.
        /// </summary>
        public long LastSequence => _lastentry?.Block?.Sequence ?? default(long);
        /// <summary>
        /// The ID is the block's to-be-signed digest computed on insert.
        /// </summary>
        public byte[]? LastBlockID => _lastentry?.ID;
        protected Block? LastBlock => _lastentry?.Block;
        protected BookState State { get; private set; }
        private bool ShowState => ClassTrace.IsTraceEnabled(typeof(AccountBookStateTraceFlag));
        private bool ShowBlocks => ClassTrace.IsTraceEnabled(typeof(AccountBookBlocksTraceFlag));
        private bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(AccountBookVerboseTraceFlag));

        #endregion

        #region methods

        public override string ToString()
        {
            return this.GetType().Name;
        }

        /// <summary>
        /// The monitor stays held across the whole using block, so Context is only read by the
        /// thread that set it.
        /// </summary>
        private void ContextEnter(BlockContext context)
        {
            Monitor.Enter(_syncroot);

            Context = context;
        }

        /// <summary>
        /// The IsEntered guard means the monitor is only released by a thread that holds it, since
        /// Monitor.Exit would otherwise throw SynchronizationLockException.
        /// </summary>
        private void ContextExit(BlockContext context)
        {
            if (Monitor.IsEntered(_syncroot))
            {
                Context = null;

                Monitor.Exit(_syncroot);
            }
        }

        /// <summary>
        /// The header left-aligns the book's type name in a 30-character column before the message.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        => condition.Then(()
            => Log.Create(LogSeverity.network)
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit());

        /// <summary>
        /// On failure the default message names the source file and line of the method that called
        /// Check, taken from stack frame 1; without debug symbols those parts can come back empty.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (condition == false)
            {
                var frame = new StackTrace(true).GetFrame(1);

                message ??= $"E4568-08: account-book CHECK failed:\n{frame.GetFileName()}({frame.GetFileLineNumber()})";

                throw new AccountValidationException(message);
            }
        }

        #endregion

        #region account blocks

        /// <summary>
        /// Runs under a BlockContext carrying ispersisted, so the new entry is marked persisted
        /// when loading and unsaved when adding. If acceptance throws, the state is left unchanged
        /// and disposing the context releases the lock.
        /// </summary>
        public void AddBlock(MIBEVIA.Data.Block block, bool ispersisted)
        {
            using (new BlockContext(this, ispersisted))
            {
                Trace(ShowBlocks, $"M4569-04: block #{block.Sequence} [{block.Records?.ToSeparatorList()}]{(ispersisted ? " loading" : " adding")} ...", ObjectDebugFormatter.ToDebugString(block));

                // State is only ever Initial or FirstBlock; after the first success it stays
                // FirstBlock.
                if (State is Initial)
                {
                    AcceptFirstBlock(block);

                    SetState(new FirstBlock());
                }
                else
                {
                    AcceptSubsequentBlock(block);
                }
            }
        }

        /// <summary>
        /// Returns null for any index outside the list, negative ones included.
        /// </summary>
        public IBlockInfo? GetBlock(int index)
        {
            using (new BlockContext(this, false))
            {
                return 0 <= index && index < _blocks.Count ? _blocks[index] : null;
            }
        }

        /// <summary>
        /// A null filter selects every block. The list is copied inside the lock, so the caller
        /// gets a snapshot that later AddBlock calls do not change.
        /// </summary>
        public List<IBlockInfo> GetBlocks(Func<IBlockInfo, bool>? filter = null)
        {
            filter ??= b => true;

            using (new BlockContext(this, false))
            {
                return _blocks.Where<IBlockInfo>(filter).ToList();
            }
        }

        /// <summary>
        /// OfType skips any IBlockInfo that is not one of this book's entries. No lock is taken
        /// here.
        /// </summary>
        public void SetPersisted(IEnumerable<IBlockInfo> infos)
        {
            foreach (var entry in infos.OfType<BlockEntry>())
            {
                entry.SetPersisted();
            }
        }

        #endregion

        #region account balances

        public IEnumerable<Amount> GetBalance()
        {
            lock (_syncroot)
            {
                return _accumulator.Amounts.Clone();
            }
        }

        #endregion

        #region account state

        /// <summary>
        /// Both checks throw unless the caller is inside a BlockContext on this thread.
        /// </summary>
        private void SetState(BookState snew)
        {
            Check(Monitor.IsEntered(_syncroot));
            Check(Context != null);

            Trace(ShowState, $"M5065-20: state [{State.ToString().PadRight(30)}] ----> [{snew}] ...");

            State = snew;
        }

        #endregion

        #region block operations

        /// <summary>
        /// Genesis rules: no previous digest, sequence 0 and exactly one record, which must be a
        /// manifest with a public key. The manifest and key are stored before InsertBlock.
        /// </summary>
        private void AcceptFirstBlock(MIBEVIA.Data.Block block)
        {
            Check(block.Previous == null);
            Check(block.Sequence == 0);
            // A null Records list gives a null count, which fails this check just as a wrong count
            // does.
            Check(1 == block.Records?.Count);

            var manifest = block.Records.OfType<ManifestRecord>().TheOneAndOnly();

            Check(manifest.PublicKey != null, "E4569-05: account public-key required.");

            var tbsdigest = SecurityConverter.GetBlockTBSHash(block);

            AccountPublicKey = ValidateAccountPublicKey(manifest.PublicKey);

            _manifest = manifest;

            InsertBlock(block, tbsdigest);
        }

        /// <summary>
        /// A block chains only if its Previous equals the last entry's ID byte for byte.
        /// </summary>
        private void AcceptSubsequentBlock(MIBEVIA.Data.Block block)
        {
            // Holds once any block has been inserted, which the Initial state guarantees before
            // this path is reached.
            Check(LastBlockID != null);

            Check(block.Previous != null, "E4570-03: previous block digest required.");

            Check(ByteArrayComparer.CompareS(LastBlockID, block.Previous) == 0);

            var tbsdigest = SecurityConverter.GetBlockTBSHash(block);

            Trace(ShowBlocks, $"M4570-02: block {DigestFormatter.To20String(tbsdigest)} to be signed:", ObjectDebugFormatter.ToDebugString(block));

            InsertBlock(block, tbsdigest);
        }

        /// <summary>
        /// Context is non-null here because the method is only reached from AddBlock's context. The
        /// digest becomes the entry ID that the next block must reference in Previous.
        /// </summary>
        private void InsertBlock(MIBEVIA.Data.Block block, byte[] tbsdigest)
        {
            var info = new BlockEntry(block, Context.IsPersisted, tbsdigest);

            _blocks.Add(info);

            _lastentry = info;

            _accumulator.WithRecords(block.Records);
        }

        private PublicKey ValidateAccountPublicKey(CredentialData cdata)
        {
            var pkey = ExtractPublicKey(cdata);

            // Logs the key's algorithm OID and its raw bytes parsed as BER for display.
            Trace(ShowVerbose, $"M4570-05: found public-key ({pkey.EncodedKeyValue.Oid.Value}):", BERNode.Parse(pkey.EncodedKeyValue.RawData).ToPrettyString());

            return pkey;
        }

        /// <summary>
        /// Only X509 credentials are accepted: the content is loaded as a certificate and its
        /// public key returned. Any other credential type throws NotSupportedException.
        /// </summary>
        private PublicKey ExtractPublicKey(CredentialData cdata)
        {
            return cdata switch
            {
                X509CredentialData data => new X509Certificate2(data.Content).PublicKey,
                _ => throw new NotSupportedException($"E4570-04: credential [{cdata}] was not supported.")
            };
        }

        #endregion

        #region ref. BookState

        /// <summary>
        /// ToString returns the concrete class name, which the state-change trace prints.
        /// </summary>
        protected abstract class BookState
        {
            public override string ToString()
            {
                return this.GetType().Name;
            }
        }

        private class Initial : BookState { }

        private class FirstBlock : BookState { }

        #endregion

        #region ref. BlockEntry

        /// <summary>
        /// Pairs a block with its digest ID and a persisted flag that only ever goes from false to
        /// true.
        /// </summary>
        private class BlockEntry : IBlockInfo
        {
            public MIBEVIA.Data.Block Block { get; }
            public bool IsPersisted { get; private set; }

            public byte[] ID { get; }

            /// <summary>
            /// A block without a records list yields an empty sequence instead of null.
            /// </summary>
            public IEnumerable<Record> Records => (IEnumerable<Record>?)Block.Records ?? Array.Empty<Record>();

            public BlockEntry(MIBEVIA.Data.Block block, bool ispersisted, byte[] tbsdigest)
            {
                Block = block;
                IsPersisted = ispersisted;
                ID = tbsdigest;
            }

            public void SetPersisted()
            {
                if (!IsPersisted)
                {
                    IsPersisted = true;
                }
            }

            /// <summary>
            /// Iteration is deferred and yields nothing when the block has no attributes.
            /// </summary>
            public IEnumerable<T> GetAttributes<T>()
            {
                if (Block.Attributes != null)
                {
                    foreach (var attribute in Block.Attributes.OfType<T>())
                    {
                        yield return attribute;
                    }
                }
            }
        }

        #endregion

        #region BlockContext

        /// <summary>
        /// Constructing one acquires the book's lock and publishes itself as Context, so a using
        /// block keeps the lock held until Dispose, even when an exception is thrown.
        /// </summary>
        private sealed class BlockContext : IDisposable
        {
            public AccountBook Parent { get; }
            public bool IsPersisted { get; }

            public BlockContext(AccountBook parent, bool ispersisted)
            {
                Parent = parent;
                IsPersisted = ispersisted;

                Parent.ContextEnter(this);
            }

            public void Dispose()
            {
                Parent.ContextExit(this);
            }
        }

        #endregion
    }
}
