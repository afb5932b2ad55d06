/*
 * Turns an algorithm name into a new System.Security.Cryptography instance. Names match without
 * regard to case, so "sha256" and "SHA256" give the same kind of SHA256 object, and any other name
 * raises ArgumentException naming the parameter.
 */
using System;
using System.Security.Cryptography;

namespace Solid.Common;

public static class SupportedAlgorithms
{
    public static HashAlgorithm CreateHash(string name)
    {
        return name.ToUpper() switch
        {
            "SHA512" => SHA512.Create(),
            "SHA384" => SHA384.Create(),
            "SHA256" => SHA256.Create(),
            "SHA1" => SHA1.Create(),
            _ => throw new ArgumentException("Unsupported hash algorithm (" + name + ")", nameof(name))
        };
    }

    public static KeyedHashAlgorithm CreateKeyedHash(string name)
    {
        // Both keyed factories accept the same four names. The parameterless HMAC constructors
        // generate a random key, so a caller must set Key before hashing data that has to be
        // checked later.
        return name.ToUpper() switch
        {
            "HMACSHA1" => new HMACSHA1(),
            "HMACSHA256" => new HMACSHA256(),
            "HMACSHA384" => new HMACSHA384(),
            "HMACSHA512" => new HMACSHA512(),
            _ => throw new ArgumentException("Unsupported keyed hash algorithm (" + name + ")", nameof(name))
        };
    }

    public static HMAC CreateHMAC(string name)
    {
        return name.ToUpper() switch
        {
            "HMACSHA1" => new HMACSHA1(),
            "HMACSHA256" => new HMACSHA256(),
            "HMACSHA384" => new HMACSHA384(),
            "HMACSHA512" => new HMACSHA512(),
            _ => throw new ArgumentException("Unsupported hmac algorithm (" + name + ")", nameof(name))
        };
    }
}
