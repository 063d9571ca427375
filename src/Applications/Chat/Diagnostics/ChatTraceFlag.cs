/*
 * Declares empty marker classes that carry meaning only through their type and inheritance.
 * ChatTraceFlag roots most of them, and WalletManagerTraceFlag and MibeViaTraceFlag group the
 * wallet and MibeVia account flags beneath it. DigidClientTraceFlag roots a separate public
 * hierarchy. With no members, two flags differ only by class, so a type check against a base such
 * as WalletManagerTraceFlag also matches each class derived from it.
 */
namespace Applications.Chat.Diagnostics
{
    /// <summary>
    /// Root of every internal flag here; it is not abstract, so it can itself be used as a flag.
    /// </summary>
    internal class ChatTraceFlag
    {
    }

    internal class ChatOperationTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatStatusOperationTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatAuthSettingsTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatOperationErrorsTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatManifestCacheTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatManifestLoaderTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatManifestOperationTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatSearchOperationTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatNotifyVerboseTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatNotifyIOTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatNotifyRawIOTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatNotifyEventsTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatNotifyStateTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatOperationValidationTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatShowUITraceFlag : ChatTraceFlag
    {
    }

    internal class ChatScmClientTraceFlag : ChatTraceFlag
    {
    }

    /// <summary>
    /// Both a flag in its own right and the base of the six Wallet flags declared as its subclasses
    /// below.
    /// </summary>
    internal class WalletManagerTraceFlag : ChatTraceFlag
    {
    }

    internal class WalletAccountVerboseTraceFlag : WalletManagerTraceFlag
    {
    }

    internal class WalletAccountEventsTraceFlag : WalletManagerTraceFlag
    {
    }

    internal class WalletAccountSynchronizationTraceFlag : WalletManagerTraceFlag
    {
    }

    internal class SchemeVerboseTraceFlag : ChatTraceFlag
    {
    }

    internal class ChatPostContentTraceFlag : ChatTraceFlag
    {
    }

    internal class RepositoryVoucherOperationTraceFlag : ChatTraceFlag
    {
    }

    internal class WalletManagerVerboseTraceFlag : WalletManagerTraceFlag
    {
    }

    internal class WalletManagerEventsTraceFlag : WalletManagerTraceFlag
    {
    }

    internal class WalletValidationTraceFlag : WalletManagerTraceFlag
    {
    }

    /// <summary>
    /// Base for the MibeVia account flags that derive from it.
    /// </summary>
    internal class MibeViaTraceFlag : ChatTraceFlag
    {
    }

    internal class MibeViaAccountVerboseTraceFlag : MibeViaTraceFlag
    {
    }

    internal class MibeViaAccountEventsTraceFlag : MibeViaTraceFlag
    {
    }

    /// <summary>
    /// Public and not derived from ChatTraceFlag, so a type test against ChatTraceFlag matches
    /// neither this class nor its two subclasses.
    /// </summary>
    public class DigidClientTraceFlag
    {
    }

    public class DigidClientVerboseTraceFlag : DigidClientTraceFlag
    {
    }

    public class DigidClientEventsTraceFlag : DigidClientTraceFlag
    {
    }

}
