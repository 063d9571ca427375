using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Messages;
using DORLERIA.Namespaces;
using DORLERIA.Repositories;
using DORLERIA.Security;
using Security.Context;

namespace DORLERIA
{
    /// <summary>
    /// The workspace: the collections mounted in it under one namespace, the services it keeps,
    /// and the user and repository it works for. Paths are given as their names.
    /// </summary>
    public interface ICollectionManager : INamespaceIO
    {
        IManifestCache ManifestCache { get; }

        IRepositoryLocator DefaultRepository { get; set; }

        ISecurityContext DefaultSecurity { get; set; }

        ICertificateManager Certificates { get; }

        IAONProtectionService Protection { get; }

        ITrustManager Trust { get; }

        RepositoryMonitor Repositories { get; }

        MessageManager Messages { get; }

        bool IsAutoLoginEnabled { get; }

        event EventHandler<NamespaceEventArgs> CollectionChanged;

        /// <summary>
        /// The collection that holds the path; null, or FileNotFoundException when throwOnFail.
        /// </summary>
        ICollectionManagerEntry OpenCollection(IEnumerable<string> path, bool throwOnFail = false);

        /// <summary>
        /// The collection mounted with that URI, or null.
        /// </summary>
        ICollectionManagerEntry OpenCollectionURI(string uri);

        bool Exists(IEnumerable<string> path);

        /// <summary>
        /// The item at a path given as text (a <c>dorleria:</c> prefix is allowed); a missing one
        /// throws.
        /// </summary>
        Change GetStats(string uri);

        /// <summary>
        /// The item at the path with its elements, and the collection holding it; null when
        /// missing.
        /// </summary>
        Change GetStats(out ICollectionManagerEntry entry, IEnumerable<string> path);

        Stream OpenRead(IEnumerable<string> path);

        bool TryGetService<T>(out T service);

        T TryGetService<T>();

        void GetService<T>(out T service);

        T GetService<T>();
    }
}
