/*
 * Resolves AWS credentials for a location URI. Explicit accessKey and secretKey from the URI's
 * config take priority, with sessionToken choosing session credentials over basic ones. When
 * either key is missing, LocalCredentials falls back to local sources in a fixed order: the
 * container credentials endpoint if one of its environment variables is set, then the SDK's
 * environment-variable credentials, then a named profile. RequireKeys turns that fallback into an
 * error, so only explicit keys are accepted.
 */
using System;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Solid.Common.Extensions;

namespace Solid.Common.AWS
{
    public static class Credentials
    {
        /// <summary>
        /// Read once when the type is initialized, so later changes to the config value have no
        /// effect on a running process.
        /// </summary>
        public static readonly bool RequireKeys = AppConfig.GetBool("aws.requireKeys", false);

        private static GenericContainerCredentials FromAWSMetadataEndpoint()
        {
            return new GenericContainerCredentials();
        }

        private static EnvironmentVariablesAWSCredentials FromEnvironmentVariables()
        {
            return new EnvironmentVariablesAWSCredentials();
        }

        private static AWSCredentials FromAWSProfile(string profile = "default")
        {
            // A missing profile becomes an AmazonClientException naming the profile, so callers
            // never receive null credentials.
            if (!new CredentialProfileStoreChain().TryGetAWSCredentials(profile, out var retVal))
            {
                throw new AmazonClientException($"Unable to find aws profile ({profile})");
            }

            return retVal;
        }

        public static AWSCredentials LocalCredentials(string profile = "default")
        {
            if (RequireKeys)
            {
                throw new UnauthorizedAccessException("AccessKey/SecretKey required");
            }

            // The container endpoint is checked first: if either URI variable is non-empty,
            // environment keys and profiles are never consulted.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_CONTAINER_CREDENTIALS_RELATIVE_URI")) ||
                !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AWS_CONTAINER_CREDENTIALS_FULL_URI")))
            {
                return FromAWSMetadataEndpoint();
            }

            // The catch relies on construction failing with InvalidOperationException when the
            // environment keys are absent; only then is the profile tried.
            try
            {
                return FromEnvironmentVariables();
            }
            catch (InvalidOperationException)
            {
                return FromAWSProfile(profile);
            }
        }

        public static AWSCredentials FromLocation(Uri location)
        {
            var accessKey = location.GetConfigString("accessKey", "");
            var secretKey = location.GetConfigString("secretKey", "");
            var sessionToken = location.GetConfigString("sessionToken", "");

            // An empty or absent key on either side sends the whole lookup to local credentials,
            // and any sessionToken is ignored. For example, accessKey present and secretKey empty
            // uses the URI's "profile" value, or "default".
            bool missingKeys = string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey);
            if (missingKeys)
            {
                var profileName = location.GetConfigString("profile", "default");
                return LocalCredentials(profileName);
            }

            // With both keys present, an empty sessionToken yields long-lived basic credentials; a
            // non-empty one yields session credentials.
            if (string.IsNullOrEmpty(sessionToken))
            {
                return new BasicAWSCredentials(accessKey, secretKey);
            }

            return new SessionAWSCredentials(accessKey, secretKey, sessionToken);
        }
    }
}
