/*
 * Holds a scheme URI, credential, label and file name together as one parameter set.
 */
using MIBEVIA.Security;

namespace MIBEVIA.Data.Accounts
{
    public class AccountOpenParameters
    {
        public string SchemeURI;
        public ICredential Credential;
        public string Label;
        public string FileName;
    }
}
