using Security.Interfaces.Passwords;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Which credential to open or where to save it: a PKCS#12 content, a certificate store
    /// entry, or a named file.
    /// </summary>
    public class CredentialParameters
    {
        public string Name;

        public IPasswordHandle Password;

        public string CertHash;

        public bool UseStore;

        public bool UseMachineStore;

        public byte[] Pkcs12Content;
    }
}
