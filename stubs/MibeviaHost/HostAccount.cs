// Stand-in for the scheme operator's bailment account (the issuer's store of its blocks): a
// voucher account of the project's own AccountBase whose blocks are kept, DER-encoded with a
// length before each, in one file.

using MIBEVIA;
using MIBEVIA.Data;
using MIBEVIA.Serialization;
using MIBEVIA.Services.Abstract;

namespace MibeviaHost
{
    /// <summary>
    /// The issuer's account: its blocks in a file of their own.
    /// </summary>
    public class HostAccount : AccountBase
    {
        public HostAccount(ISchemeService scheme, string filename)
            : base(scheme)
        {
            FileName = filename;
        }

        public string FileName { get; }

        protected override void LoadOverride()
        {
            var blocks = new List<Block>();
            if (File.Exists(FileName))
            {
                using (var reader = new BinaryReader(File.OpenRead(FileName)))
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        blocks.Add(BlockSerializerDER.DeserializeFromArray(reader.ReadBytes(reader.ReadInt32())));
                    }
                }
            }
            LoadBlocks(blocks.ToArray()).GetAwaiter().GetResult();
        }

        protected override void WriteOverride(IEnumerable<Block> blocks)
        {
            using (var writer = new BinaryWriter(new FileStream(FileName, FileMode.Append)))
            {
                foreach (var block in blocks)
                {
                    var bytes = BlockSerializerDER.SerializeToArray(block);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
            }
        }
    }
}
