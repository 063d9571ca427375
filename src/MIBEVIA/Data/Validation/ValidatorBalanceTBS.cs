/*
 * A record carrying two byte arrays, a block key and a balance digest.
 */
using MIBEVIA.Data.Abstract;
namespace MIBEVIA.Data.Validation
{
    public class ValidatorBalanceTBS : Record
    {
        public byte[] BlockKey;                 //摘要化されたブロック

        public byte[] DigestOfBalance;          //検証された現時点の残高要約（検算用の値）
    }
}
