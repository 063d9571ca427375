using DORLERIA.Shell.Abstract;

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

        public override Task ExecuteAsync(IInstructionContext context)
        {
            throw new NotSupportedException("E5399-01: UserExportInstruction.ExecuteAsync not yet joined.");
        }
    }
}
