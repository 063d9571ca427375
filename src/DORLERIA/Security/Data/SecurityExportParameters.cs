using Security.Interfaces.Passwords;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Password, when set, protects the exported PKCS#12 content.
    /// </summary>
    public class SecurityExportParameters
    {
        public string UserName;

        public IPasswordHandle Password;
    }
}
