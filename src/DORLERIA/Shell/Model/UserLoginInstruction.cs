using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using Security.Context;
using Security.Interfaces.Passwords;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Opens the user's credential with Password and makes it the session's user; the home
    /// repository its certificate names becomes the session's repository.
    /// </summary>
    public class UserLoginInstruction : InstructionBase
    {
        public string UserName;

        public IPasswordHandle Password;

        public override Task ExecuteAsync(IInstructionContext context)
        {
            ISecurityContext security = context.Protection.OpenCredential(new CredentialParameters { Name = UserName, Password = Password });
            security = context.Certificates.RegisterContext(security);
            context.SetSecurity(security);
            IRepositoryLocator home = security.GetRepositoryURIs().Select(u => context.GetRepository(u, false)).FirstOrDefault(r => r != null);
            if (home != null)
            {
                context.SetRepository(home);
            }
            return Task.CompletedTask;
        }
    }
}
