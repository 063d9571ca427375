namespace Security.OAuth
{
    /// <summary>
    /// The tokens a sign-in gave, in memory by user and endpoint, until they expire.
    /// </summary>
    public static class AccessTokenManager
    {
        /// <summary>
        /// Keyed by (user name, URI). Both methods lock this dictionary.
        /// </summary>
        private static readonly Dictionary<(string, string), (AccessToken token, DateTime expires)> _tokens = new Dictionary<(string, string), (AccessToken, DateTime)>();

        public static Task RegisterToken(TokenRequest request, AccessToken token)
        {
            // expires_in 3600 means one hour from now, in UTC. Zero or less never expires.
            DateTime expires = token.expires_in > 0 ? DateTime.UtcNow.AddSeconds(token.expires_in) : DateTime.MaxValue;
            lock (_tokens)
            {
                // A later token for the same user and endpoint replaces the earlier one.
                _tokens[(request.UserName, request.URI)] = (token, expires);
            }
            return Task.CompletedTask;
        }

        public static Task<AccessToken> AcquireTokenAsync(TokenRequest request)
        {
            lock (_tokens)
            {
                // Expired entries are not removed, only refused.
                if (_tokens.TryGetValue((request.UserName, request.URI), out var entry) && entry.expires > DateTime.UtcNow)
                {
                    return Task.FromResult(entry.token);
                }
            }
            // Thrown by the method itself, not as a faulted task, so callers see it at the call.
            throw new UnauthorizedAccessException("E5365-01: no valid token of " + request.UserName + " for " + request.URI + ": sign in again.");
        }
    }
}
