using DORLERIA.Shell.Abstract;
using Security.Context;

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

        public override Task ExecuteAsync(IInstructionContext context)
        {
            throw new NotSupportedException("E5399-01: UserImportInstruction.ExecuteAsync not yet joined.");
        }
    }
}
