/*
 * Wraps a raw bearer token string and decodes its payload lazily, on the first read of Payload,
 * then reuses it. IsExpired compares the payload's "exp" claim with the current UTC time. Exists
 * guards decoding and the expiry check, rejecting an empty or whitespace token with
 * ArgumentException.
 */
using System;
using Newtonsoft.Json.Linq;
using Solid.Common.Json;

namespace Solid.Common.Auth
{
    public class AccessToken
    {
        private readonly Lazy<JObject> payloadLazy;

        protected readonly string token = string.Empty;

        public AccessToken(string token)
        {
            this.token = token;
            payloadLazy = new Lazy<JObject>(GetPayload);
        }

        public override string ToString()
        {
            return token;
        }

        public JObject Payload => payloadLazy.Value;

        private JObject GetPayload()
        {
            Exists();
            // The "as" cast yields null when the decoded payload is not a JSON object.
            return Jws.DecodeX509(token, false, null) as JObject;
        }

        public void Exists()
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("Token is empty");
            }
        }

        public bool IsExpired(int paddingSeconds = 0)
        {
            Exists();
            long exp = Payload["exp"].Value<long>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Padding makes a token count as expired early: with exp 1000, now 990 and padding 10,
            // 1000 <= 1000 returns true.
            return exp <= now + paddingSeconds;
        }
    }
}
