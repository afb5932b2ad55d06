using System.Security.Cryptography;
using Solid.Common;

namespace Solid.MachO;

/// <summary>
/// An empty hash
/// </summary>
public class EmptyHash
{
    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="algorithm">The algorithm.</param>
    /// <returns>Filled with zero bytes</returns>
    public static byte[] GetBytes(string algorithm)
    {
        using HashAlgorithm hasher = SupportedAlgorithms.CreateHash(algorithm);

        return new byte[hasher.HashSize / 8];
    }

    /// <summary>
    /// Gets the string.
    /// </summary>
    /// <param name="algorithm">The algorithm.</param>
    /// <returns>String of '0's</returns>
    public static string GetString(string algorithm)
    {
        using HashAlgorithm hasher = SupportedAlgorithms.CreateHash(algorithm);

        return new string('0', hasher.HashSize / 4);
    }

    /// <summary>
    /// Gets the list.
    /// </summary>
    /// <param name="algorithm">The algorithm.</param>
    /// <param name="count">The count.</param>
    /// <returns>A list of the byte array.  Mainly for special blob count</returns>
    public static List<byte[]> GetList(string algorithm, long count)
    {
        List<byte[]> returnValue = [];

        for (int i = 0; i < count; i++)
        {
            returnValue.Add(GetBytes(algorithm));
        }

        return returnValue;
    }
}
