using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Services
{
    /// <summary>
    /// A block of an account book with its key (ID, the SHA-256 of its signed part).
    /// </summary>
    public interface IBlockInfo
    {
        Block Block { get; }
        bool IsPersisted { get; }
        byte[] ID { get; }
        IEnumerable<Record> Records { get; }
        IEnumerable<T> GetAttributes<T>();
    }
}
