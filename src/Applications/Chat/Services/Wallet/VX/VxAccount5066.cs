using System.Collections.Generic;
using System.Linq;

using MIBEVIA;
using MIBEVIA.Data;
using MIBEVIA.Serialization;
using MIBEVIA.Services.Abstract;

namespace Applications.Chat.Services.Wallet.VX
{
    /// <summary>
    /// The voucher account of a MibeVia wallet account: its blocks are kept, DER-encoded, in the
    /// owner's account file.
    /// </summary>
    internal class VxAccount5066 : AccountBase
    {
        private readonly MibeViaAccount _owner;

        public IAccountEntry Entry { get; }

        public VxAccount5066(ISchemeService scheme, IAccountEntry entry, MibeViaAccount owner)
            : base(scheme)
        {
            this.Entry = entry;
            this._owner = owner;
        }

        protected override void LoadOverride()
        {
            LoadBlocks(_owner.ReadVxBlocks().Select(BlockSerializerDER.DeserializeFromArray).ToArray()).GetAwaiter().GetResult();
        }

        protected override void WriteOverride(IEnumerable<Block> blocks)
        {
            _owner.WriteVxBlocks(blocks.Select(BlockSerializerDER.SerializeToArray));
        }
    }
}
