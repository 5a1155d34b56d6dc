/*
 * Static helpers that produce and check reproducible data: SHA-256 hex digests, a seeded byte
 * buffer, and checksums over primes and a trigonometric matrix, each returning the same value for
 * the same input.
 */
using System.Security.Cryptography;

namespace AlleVex.Core.HardwareValidation;

// Cryptographic and deterministic verification helpers for synthetic engines.
public sealed class ResultVerificationEngine
{
    public static string Sha256Hex(byte[] data)=>Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// Sha256Hex yields uppercase hex, so the comparison ignores case.
    /// </summary>
    public static bool VerifySha256(byte[] data,string expectedHex)=>Sha256Hex(data).Equals(expectedHex,StringComparison.OrdinalIgnoreCase);

    public static byte[] CreateDeterministicBuffer(int bytes,int seed)
    {
        var b=new byte[bytes]; uint s=unchecked((uint)seed);
        for(int i=0;i<b.Length;i++){s=s*1664525u+1013904223u;b[i]=(byte)(s>>24);}return b;
    }
    public static long VerifiedPrimeChecksum(int max)
    {
        long checksum=0;
        for(var n=2;n<=max;n++)
        {
            var prime=true;
            for(var d=2;d*d<=n;d++) if(n%d==0){prime=false;break;}
            // This hash depends on order: max 5 gives 2, then 65, then 2020. A max below 2 returns
            // 0.
            if(prime)checksum=unchecked((checksum*31)+n);
        }
        return checksum;
    }
    public static long MatrixChecksum(int size)
    {
        long checksum=0;
        for(var row=0;row<size;row++)for(var col=0;col<size;col++)
        {
            double v=0;for(var k=0;k<size;k++)v+=Math.Sin(row+k)*Math.Cos(col-k);
            // Each cell is rounded to six decimals before its bit pattern is hashed.
            checksum=unchecked((checksum*397)+BitConverter.DoubleToInt64Bits(Math.Round(v,6)));
        }
        return checksum;
    }
}
