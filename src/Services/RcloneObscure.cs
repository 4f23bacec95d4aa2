/*
 * Reversibly scrambles strings with AES in counter mode under the fixed Key. Obscure prepends a
 * fresh random 16-byte IV to the XORed bytes and emits unpadded URL-safe Base64. Reveal undoes
 * these steps in reverse order. Both directions share Ctr, because XOR with the same keystream
 * restores the input.
 */
namespace SyvoNia.Services;

using System.Security.Cryptography;
using System.Text;

public static class RcloneObscure
{
    private static readonly byte[] Key = new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };

    public static string Obscure(string plain)
    {
        byte[] plaintext = Encoding.UTF8.GetBytes(plain);
        byte[] iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);

        byte[] buf = new byte[16 + plaintext.Length];
        Buffer.BlockCopy(iv, 0, buf, 0, 16);
        Ctr(iv, plaintext, buf, 16);

        string b64 = Convert.ToBase64String(buf);
        return b64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string Reveal(string obscured)
    {
        string b64 = obscured.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding: a 27-character string gets (4 - 27 % 4) % 4 = 1 '=', and a
        // multiple of 4 gets none.
        int pad = (4 - b64.Length % 4) % 4;
        b64 += new string('=', pad);

        byte[] buf = Convert.FromBase64String(b64);
        // The first 16 bytes are the IV. Input that decodes to fewer than 16 bytes gives a
        // negative length and throws.
        byte[] plain = new byte[buf.Length - 16];
        Ctr(buf.Take(16).ToArray(), buf.Skip(16).ToArray(), plain, 0);
        return Encoding.UTF8.GetString(plain);
    }

    private static void Ctr(byte[] iv, byte[] input, byte[] output, int outOffset)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        // Encrypting single unpadded blocks in ECB mode is the raw AES block function that
        // produces the keystream.
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var ecb = aes.CreateEncryptor();

        var counter = (byte[])iv.Clone();
        byte[] ks = new byte[16];

        for (int pos = 0; pos < input.Length; pos += 16)
        {
            ecb.TransformBlock(counter, 0, 16, ks, 0);
            int blockLimit = Math.Min(16, input.Length - pos);
            for (int i = 0; i < blockLimit; i++)
                output[outOffset + pos + i] = (byte)(input[pos + i] ^ ks[i]);
            // Increments the counter as a big-endian 128-bit number: a 0xFF byte wraps to 0x00 and
            // carries into the byte before it.
            for (int i = 15; i >= 0 && ++counter[i] == 0; i--) ;
        }
    }
}
