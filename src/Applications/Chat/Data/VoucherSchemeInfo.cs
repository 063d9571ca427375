/*
 * Pairs a scheme URI with a scheme RID string, with no logic.
 */
namespace Applications.Chat.Data
{
    public class VoucherSchemeInfo
    {
        public string SchemeURI;
        public string SchemeRID;
    }
}
