using Common;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using Security.Context;

namespace DORLERIA.Shell.Abstract
{
    /// <summary>
    /// What an instruction runs in: the shell, or a Chat operation.
    /// </summary>
    public interface IInstructionContext
    {
        ICertificateManager Certificates { get; }

        ICollectionManager Collections { get; }

        bool IsInteractiveShell { get; }

        bool IsSilent { get; }

        bool IsWorkspaceCreated { get; }

        /// <summary>
        /// Set by an instruction that ends the session.
        /// </summary>
        bool WasTerminated { get; set; }

        DORLERIAShellProgram Parent { get; }

        IAONProtectionService Protection { get; }

        IFileSystemProjector GetProjector(bool local, bool nothrow, string colluri, string mountpath);

        IFileSystemReplication GetReplication();

        /// <summary>
        /// The repository at the URI, the default one for null; required turns none into an
        /// error.
        /// </summary>
        IRepositoryLocator GetRepository(string uri, bool required);

        void SetSecurity(ShellSecurityParameters sp);

        void SetSecurity(ISecurityContext security);

        void SetTraceFlags(bool enable, params string[] flags);

        /// <summary>
        /// The context of the user, the default one for null; required turns none into an error.
        /// </summary>
        ISecurityContext GetSecurity(string username, bool required);

        void Print(string text, LogSeverity severity);

        string GetURI(PathSpecModel pathspec);

        IRepositoryAccessContext GetRAC(ISecurityContext security);

        string ReadPasswordFromConsole(string prompt);

        void SetRepository(IRepositoryLocator repository);
    }
}
