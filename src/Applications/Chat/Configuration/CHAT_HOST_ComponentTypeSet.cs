/*
 * Keeps a private static array of host-side component types: the chat server, the API serializer,
 * operation extensions, the participant and manifest converters, and the authentication,
 * credential-store and DIGID client classes.
 */
using System;
using System.Web;
using Applications.Chat;
using Applications.Chat.Configuration;
using Applications.Chat.Data;
using Applications.Chat.Data.URIs;
using Applications.Chat.Manifest;
using Applications.Chat.Operations;
using Applications.Chat.Serialization;
using Applications.Chat.Services;
using Common;
using Applications.Chat.Services.DIGID;
using Applications.Chat.Converters;

namespace Applications.Chat.Configuration {
  internal class CHAT_HOST_ComponentTypeSet {

    /// <summary>
    /// Built once, when the class is first used; readonly fixes the array reference but not its
    /// elements.
    /// </summary>
    private static readonly Type[] _types = {
      typeof(ChatServer), typeof(ChatApiSerializer),
      typeof(IOperationExtensions),
      typeof(ParticipantConverter),
      typeof(CubeAuthenticationHandshake), typeof(P4653CredentialStoreClient),
      typeof(DigidClientManager), typeof(DigidTokenHandler), typeof(ManifestConverter),
    };

  }
}
