using Common;
using Newtonsoft.Json.Serialization;
using System;
using System.Runtime.Serialization;

namespace Applications.Chat.Serialization
{
    /// <summary>
    /// Provides serialization support for {NFX type} names to serialize as their type-name only (without assembly version information).
    /// This produces more terse representation to reduce data volumes and increase readability of the encoded document.
    /// </summary>
    internal class ChatSerializationBinder : SerializationBinder, ISerializationBinder
    {
        static readonly Lazy<ITypeSet> _typeset = new Lazy<ITypeSet>(
            () => { return new Configuration.CHAT_InterfaceTypeSet(); }
        );

        protected ITypeSet InterfaceTypeSet
        {
            get { return _typeset.Value; }
        }

        /// <summary>
        /// The assembly name is ignored; only the type name is matched against the interface type
        /// set.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type result;

            if (PartialTypeResolver.TryResolve(typeName, this.InterfaceTypeSet.GetTypes(), out result))
            {
                return result;
            }

            // A name outside the interface type set fails instead of falling back to default type
            // loading.
            throw new NotSupportedException("E4066-08: type [{0}] was not resolved.".Args(typeName));
        }

        /// <summary>
        /// No assembly name is written, only the full type name, which BindToType resolves without
        /// it.
        /// </summary>
        public override void BindToName(Type type, out string aname, out string typekey)
        {
            aname = null;
            typekey = type.FullName;
        }
    }
}
