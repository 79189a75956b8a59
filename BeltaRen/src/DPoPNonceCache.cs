/*
 * Caches the latest non-empty DPoP-Nonce response header for each origin (scheme, host and port),
 * so later requests to that origin can read it back. Keys compare case-insensitively, and the
 * concurrent dictionary lets reads and updates run on several threads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;

namespace BeltaRen;

internal sealed class DPoPNonceCache
{
    private readonly ConcurrentDictionary<string, string> _nonces = new(StringComparer.OrdinalIgnoreCase);

    public string? Get(Uri url)
    {
        if (_nonces.TryGetValue(url.GetLeftPart(UriPartial.Authority), out var nonce))
        {
            return nonce;
        }

        return null;
    }

    public void Update(Uri url, HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues("DPoP-Nonce", out var values))
        {
            var nonce = values.FirstOrDefault();
            if (!string.IsNullOrEmpty(nonce))
            {
                _nonces[url.GetLeftPart(UriPartial.Authority)] = nonce;
            }
        }
    }
}
