using DORLERIA.Collections.Data;

namespace DORLERIA.Interfaces
{
    public interface IMountManager
    {
        /// <summary>
        /// The records the query matches, all for a null query.
        /// </summary>
        Task<IEnumerable<MountTableRecord>> ReadMountRecords(MountTableQuery query);
    }
}
