using System.Collections;
using System.Collections.Generic;
namespace Communication.Interfaces{
/// <summary>
/// Supplies the OAuth2 service profiles held by a configuration source; callers enumerate them to
/// pick a server, client id and secret.
/// </summary>
public interface IOAuthConfiguration{
/// <summary>Gets a list of profiles form thiss configuration object</summary>
IEnumerable<IOAuth2ServiceProfile> GetServiceProfiles();}}
