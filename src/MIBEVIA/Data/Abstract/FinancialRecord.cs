using System.Collections.Generic;

namespace MIBEVIA.Data.Abstract
{
    /// <summary>
    /// Abstract Base Class for financial records.<br/>
    /// ブロック単位の資金移動情報の基底クラスです。
    /// 無償配布や決済のような取引の記録に相当します。
    /// </summary>
    public abstract class FinancialRecord : Record
    {
        /// <summary>
        /// Amounts moved by this record; AddRecord applies them with a sign that depends on the
        /// record type.
        /// </summary>
        public List<Amount> Vouchers;

        #region 表記参照
        public List<ReferenceElement> References;
        #endregion
    }
}
