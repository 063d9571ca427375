using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Host
{
    /// <summary>
    /// Represents the summary of minter group status.<br/>
    /// ミンターグループの状態の要約を表わします。
    /// </summary>
    public class MinterGroupSummary
    {
        /// <summary>
        /// Counts for a minter group: its members and how many have published.
        /// </summary>
        public int MemberCount;
        public int PublishedCount;
    }
}
