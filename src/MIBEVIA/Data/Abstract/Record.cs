using System.Windows.Markup;
using Common.Serialization.MessagePack;
using Common.Serialization.MessagePack.Custom;
using Common.Serialization.Xml;
using MsgPack;
using MIBEVIA.Data.ComponentModel;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Serialization;
using Common;

namespace MIBEVIA.Data.Abstract
{
    /// <summary>
    /// Represents the record.<br/>
    /// 記録を表わします。
    /// </summary>
    public abstract class Record
    {
    }
}
