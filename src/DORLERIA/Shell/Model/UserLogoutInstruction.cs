using DORLERIA.Shell.Abstract;
using Security.Context;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Ends the session's user.
    /// </summary>
    public class UserLogoutInstruction : InstructionBase
    {
        public override Task ExecuteAsync(IInstructionContext context)
        {
            // A null security context leaves the session with no user.
            context.SetSecurity((ISecurityContext)null);
            return Task.CompletedTask;
        }
    }
}
