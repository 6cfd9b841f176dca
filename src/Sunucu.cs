/*
 * The one setting that says where the program's servers are. When the environment variable
 * QUARITRO_SUNUCU holds a base address (for example http://127.0.0.1:8765, the local stand-ins in
 * stubs/), each request goes to that base followed by the original host and path; unset, the
 * code's own addresses stand.
 */
namespace QUARITRO;

internal static class Sunucu
{
    private static readonly string? Taban = Environment.GetEnvironmentVariable("QUARITRO_SUNUCU");

    internal static string Adres(string url)
    {
        if (string.IsNullOrEmpty(Taban)) return url;
        Uri uri = new(url);
        return Taban!.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
    }
}
