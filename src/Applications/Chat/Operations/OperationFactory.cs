/*
 * Maps a command object to the operation that handles it. The command's exact runtime type is
 * looked up in a static command-to-operation type map. The matching operation is then built by
 * reflection, with a fresh context whose result starts as completed. The map is built only once,
 * on first access.
 */
using Applications.Chat.Data;
using Applications.Chat.Operations.Implementation;
using CFS.Commands;
using Common;
using System;
using System.Collections.Generic;

namespace Applications.Chat.Operations
{
    /// <summary>
    /// Provides access to operations:
    /// </summary>
    public class OperationFactory
    {
        /// <summary>
        /// Lazy defers building the map until CommandMap is first read, and its default mode makes
        /// that first build thread-safe.
        /// </summary>
        static readonly Lazy<IReadOnlyDictionary<Type, Type>> _commandmap = new Lazy<IReadOnlyDictionary<Type, Type>>(ValidateCommandMap);

        protected static IReadOnlyDictionary<Type, Type> CommandMap
        {
            get { return _commandmap.Value; }
        }

        static IReadOnlyDictionary<Type, Type> ValidateCommandMap()
        {
            return new Dictionary<Type, Type>() {
                { typeof(ChatCreateCommand),      typeof(ChatCreateOperation) },
                { typeof(ChatStatusCommand),      typeof(ChatStatusOperation) },
                { typeof(ChatReadCommand),        typeof(ChatReadOperation) },
                { typeof(ChatWriteCommand),       typeof(ChatWriteOperation) },
                { typeof(ChatManifestCommand),    typeof(ChatManifestOperation)},
                { typeof(SearchCommand),          typeof(SearchOperation) },
                { typeof(SecurityCommand),        typeof(ChatSecurityOperation)},
                { typeof(ChatWalletCommand),      typeof(WalletOperation) },
                { typeof(MountCommand),           typeof(MountOperation) },
                { typeof(RepositoryVoucherCommand), typeof(RepositoryVoucherOperation)},
            };
        }

        public static IOperation Create(ChatServer server, object command)
        {
            IOperation result;

            // A null command throws NullReferenceException here, before OperationContext's own
            // null check is reached.
            Type ctype = command.GetType();

            var cres = new CommandResult();

            // The status is set to completed before any operation is created or run.
            cres.Status = CommandStatusCode.completed;

            var context = new OperationContext(server, cres, command);
            
            Type impl;

            // Lookup is by exact type, so a subclass of a mapped command is not found and takes
            // the throwing branch.
            if (CommandMap.TryGetValue(ctype, out impl))
            {
                object[] cargs = new object[] { context };

                // Each mapped operation type needs a public constructor taking a single
                // OperationContext, or Activator throws MissingMethodException.
                result = (IOperation)Activator.CreateInstance(impl, cargs);
            }
            else
            {
                throw new NotSupportedException("E4383-10: CHAT command [{0}] was not supported.".Args(ctype.Name));
            }

            return result;
        }
    }
}
