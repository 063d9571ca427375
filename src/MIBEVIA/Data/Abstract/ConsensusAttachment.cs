using MIBEVIA.Data.Consensus;
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Abstract
{
    /// <summary>
    /// Abstract Base Class for block attachments.<br/>
    /// ブロック関連データの基底クラスです。
    /// </summary>
    public abstract class ConsensusAttachment
    {
    }
}
