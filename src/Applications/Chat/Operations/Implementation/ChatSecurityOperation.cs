/*
 * Serves the SECURITY command, which reports the credential status of a user's workspace, imports
 * a user's credential, or exports one for transfer. The action fixed at construction selects one
 * handler. Each handler builds an instruction or status record and adds it to the operation's
 * results, working against a repository validated from the command when one is named. Failures are
 * captured and rethrown, and the finally block traces success and failure through the same
 * ShouldTrace check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using Security.Context;
using Applications.Chat.Data;
using Applications.Chat.Converters;
using Applications.Chat.Operations.Abstract;
using DORLERIA;
using DORLERIA.Shell.Model;

namespace Applications.Chat.Operations.Implementation
{
    internal class ChatSecurityOperation : Operation
    {
        public override string CommandName => "SECURITY";

        public override string ActionCode { get; }
        public SecurityCommand Command { get; }

        public ChatSecurityOperation(OperationContext context) : base(context)
        {
            this.Command = (SecurityCommand)context.Command;
            // A missing action defaults here, so Execute always receives a non-null action code.
            this.ActionCode = Command.Action ?? "default";
            SetLogicalPath(Command.LogicalPath);
        }
        public override async Task Execute()
        {
            Exception error = default;

            try
            {
                switch (this.ActionCode)
                {
                    case null:
                    case "default":
                    case "credential-status":
                        await CredentialStatus();
                        break;
                    case "user-import":
                        await UserImport();
                        break;
                    case "user-export":
                        await UserExport();
                        break;
                    default:
                        throw new NotSupportedException("E4587-02: action " + this.ActionCode.Quote() + " was not supported.");
                }
            }
            catch (Exception x)
            {
                error = x;
                // The captured exception is rethrown through PreserveStackTrace after being
                // recorded for the trace below.
                throw x.PreserveStackTrace();
            }
            finally
            {
                if (this.ShouldTrace(error))
                {
                    this.TraceResult(Command,
                        error, "U4587-01", Command.LogicalPath);
                }
            }
        }
        private async Task CredentialStatus()
        {
            CredentialStatus result;

            // An empty path reports only that importing is possible. A non-empty path must resolve
            // to an entry with a manifest, whose UPN property selects the certificate context.
            if (this.Path.Length == 0)
            {
                result = new CredentialStatus();
                result.CanImport = true;
            }
            else
            {
                var entry = await GetManifestEntry();
                Check(entry.Manifest != null);
                result = new CredentialStatus();
                result.UPN = entry.Manifest.GetPropertyText("UPN");
                result.WorkspaceURI = entry.Path.ToRootedPath();
                // When there is no certificate context for the UPN, HasPrivateKey and CanExport
                // keep their defaults.
                var cert = Collections.Certificates.LookupContext(result.UPN);
                if (cert != null)
                {
                    result.HasPrivateKey = cert.HasPrivateKey;
                    result.CanExport = cert.IsExportable;
                }
            }

            AddResult(result);

            // The repository is validated and, if one is named, its status is queried after the
            // credential status has been added.
            var repo = ValidateRepository(Command.Repository);

            if (repo != null)
            {
                await repo.GetStatus();
            }
        }

        private async Task UserExport()
        {
            var export = new UserExportInstruction();
            export.Password = this.Command.Password;
            export.Repository = ValidateRepository(Command.Repository);

            // With an empty path, no user name is set on the instruction; otherwise the item's
            // manifest must supply a UPN or the call fails.
            if (Path.Length != 0)
            {
                var entry = await this.GetManifestEntry();
                var manifest = entry.Manifest;
                if (manifest?.GetPropertyText("UPN") is string upn)
                {
                    export.UserName = upn;
                }
                else
                {
                    throw new ArgumentException(
                        "E4588-19: item " + this.Path.ToRootedPath().Quote()
                        + "user-manifest unavailable.");
                }
            }

            // The instruction runs first, and its transfer code, location and user name then fill
            // the result and the import URI.
            await export.ExecuteAsync(this);

            var result = new CredentialExportResult();
            result.TransferCode = export.TransferCode;
            result.RepositoryLocation = export.Location;
            result.UserName = export.UserName;
            result.QRURI = BuildCredentialImportURI(result);

            AddResult(result);

        }

        private string BuildCredentialImportURI(CredentialExportResult result)
        {
            var parms = new Dictionary<string, string>();
            // Only non-null fields become query parameters, so with a location and a code but no
            // user name, the query holds only l and c.
            if (result.RepositoryLocation != null)
            {
                parms.Add("l", result.RepositoryLocation);
            }
            if (result.TransferCode != null)
            {
                parms.Add("c", result.TransferCode);
            }
            if (result.UserName != null)
            {
                parms.Add("u", result.UserName);
            }
            return "cfs:c5115-13"
                + "?"
                + UriConverter.EncodeQueryString(parms);
        }

        private async Task UserImport()
        {
            var import = new UserImportInstruction();

            import.TransferCode = Command.TransferCode;
            import.Repository = ValidateRepository(Command.Repository);
            import.UserName = Command.UserName;
            import.Password = Command.Password;

            // The imported credential supplies both the certificate status and the UPN of the
            // returned status.
            await import.ExecuteAsync(this);

            var result = import.Credential;
            var status = new CredentialStatus();
            status.Certificate = ChatCertificateConverter.GetCertificateStatus(result);
            status.UPN = result.UserName;
            status.CanImport = true;
            AddResult(status);
        }

    }
}
