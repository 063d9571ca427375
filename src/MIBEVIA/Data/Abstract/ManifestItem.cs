using Common.Serialization.MessagePack;
using Common.Serialization.MessagePack.Custom;
using MsgPack;
using MIBEVIA.Data.ComponentModel;
using MIBEVIA.Serialization;
using Common;
using Common.Extension;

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
