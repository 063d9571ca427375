using MIBEVIA.Serialization;
using Common;

namespace MIBEVIA.Data.Abstract
{
    /// <summary>
    /// Abstract Base Class for manifest items.<br/>
    /// マニフェストアイテムの基底クラスです。
    /// </summary>
    public abstract class ManifestItem
    {
    }
}
