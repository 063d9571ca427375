/*
 * Carries one command through its operation: the server, the command object, and a shared
 * CommandResult whose Items list operations append to and callers read back.
 */
using DORLERIA;
using CFS.Commands;
using System;
using System.Collections.Generic;

namespace Applications.Chat.Operations
{
    public class OperationContext
    {
        public object Command { get; }

        public ICollectionManager Collections
        {
            get { return this.Server.Collections; }
        }

        public CommandResult Result { get; }

        public ChatServer Server { get; }
        
        /// <summary>
        /// Each argument is required and a null one throws ArgumentNullException, so Server and
        /// Result can be used later without checks.
        /// </summary>
        public OperationContext(ChatServer server, CommandResult result, object command)
        {
            this.Server = server ?? throw new ArgumentNullException(nameof(server));            
            this.Result = result ?? throw new ArgumentNullException(nameof(result));
            this.Command = command ?? throw new ArgumentNullException(nameof(command));
        }

        /// <summary>
        /// Nulls are dropped here; AddResults below has no such filter.
        /// </summary>
        public void AddResult(object result)
        {
            if (result != null)
            {
                this.Result.Items.Add(result);
            }
        }

        public void AddResults(IEnumerable<object> results)
        {
            this.Result.Items.AddRange(results);
        }
    }
}
