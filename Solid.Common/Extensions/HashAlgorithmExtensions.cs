/*
 * Returns the class name of the algorithm's immediate base type.
 */
namespace Solid.Common.Extensions {
    using System.Security.Cryptography;

    public static class HashAlgorithmExtensions {
        public static string GetName(this HashAlgorithm algorithm) {
            return algorithm.GetType().BaseType.Name;
        }
    }
}
