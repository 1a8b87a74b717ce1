// Stand-in for MD5Core, the outside MD5 code the phone lacked (ABCDStruct in src/ came with it).
// Built into the app; .NET's MD5 does the work.
using System.Security.Cryptography;

internal static class MD5Core
{
    /// <summary>The 16-byte MD5 digest of the input.</summary>
    public static byte[] GetHash(byte[] input) => MD5.HashData(input);
}
