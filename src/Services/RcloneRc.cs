/*
 * Creates one credential pair per process for rclone's remote-control interface. Apply passes the
 * pair to a child process through environment variables, and CreateClient sends it as a Basic
 * authorization header, so both sides use the same values.
 */
namespace SyvoNia.Services;

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

public static class RcloneRc
{
    public static string User { get; } = "syvonia";
    /// <summary>
    /// Generated once per process: 24 random bytes become 48 uppercase hex characters.
    /// </summary>
    public static string Pass { get; } = BitConverter.ToString(RandomBytes(24)).Replace("-", "");

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    public static void Apply(System.Diagnostics.ProcessStartInfo psi)
    {
        psi.Environment["RCLONE_RC_USER"] = User;
        psi.Environment["RCLONE_RC_PASS"] = Pass;
    }

    public static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var h = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
        h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{User}:{Pass}")));
        return h;
    }
}
