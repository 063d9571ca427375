/*
 * Consensus attachment whose only content is one byte array of certificate data.
 */
using MIBEVIA.Data.Abstract;
namespace MIBEVIA.Data.Consensus
{
    public class ServiceMembership : ConsensusAttachment
    {
        #region データ要素
        #region サービス識別
        public byte[] CertificateData;          //コインに応じるサービスのエンドポイント（＝証明書）
        #endregion
        #endregion
    }
}
