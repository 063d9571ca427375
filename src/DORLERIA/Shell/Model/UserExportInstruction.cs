using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using Security.Context;
using Security.P4363;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Puts the user's credential, under Password, into a repository for another device: it
    /// gives the TransferCode and the repository's Location to fetch it with.
    /// </summary>
    public class UserExportInstruction : InstructionBase
    {
        public string Password;

        public IRepositoryLocator Repository;

        public string UserName;

        public string TransferCode;

        public string Location;

        public override async Task ExecuteAsync(IInstructionContext context)
        {
            ISecurityContext security = context.GetSecurity(UserName, true);
            UserName = security.UserName;
            byte[] content = await ((ISecurityTransfer)context.Protection).Export(security, new SecurityExportParameters { UserName = UserName, Password = PasswordFactory.FromPlainText(Password) });
            IRepositoryLocator repository = Repository ?? context.GetRepository(null, true);
            TransferCode = await RepositoryTransfer.Upload(repository, security, content);
            Location = repository.Location;
        }
    }
}
