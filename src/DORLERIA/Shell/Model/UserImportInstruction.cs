using DORLERIA.Repositories;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using Security.Context;
using Security.Interfaces.Passwords;
using Security.P4363;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Fetches a credential that another device exported, by its TransferCode, opens it with
    /// Password and keeps it here: the user's Credential.
    /// </summary>
    public class UserImportInstruction : InstructionBase
    {
        public string TransferCode;

        public IRepositoryLocator Repository;

        public string UserName;

        public string Password;

        public ISecurityContext Credential;

        /// <summary>
        /// The credential is kept in the credential directory under its common name and the
        /// same password, as UserCreate keeps one.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext context)
        {
            IRepositoryLocator repository = Repository ?? context.GetRepository(null, true);
            byte[] content = await RepositoryTransfer.Download(repository, TransferCode);
            IPasswordHandle password = PasswordFactory.FromPlainText(Password);
            ISecurityContext credential = context.Protection.OpenCredential(new CredentialParameters { Pkcs12Content = content, Password = password });
            context.Protection.Save(credential, new CredentialParameters { Name = credential.CommonName, Password = password });
            Credential = context.Certificates.RegisterContext(credential);
            UserName = credential.UserName;
        }
    }
}
