using System.Windows.Markup;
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
