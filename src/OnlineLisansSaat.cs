/*
 * Keeps an encrypted per-user record of the latest known time in local application data and uses
 * it to detect a clock turned back between runs. SunucuSaatiniKaydet writes the record after an
 * online check. KontrolEt requires that record to exist and moves it forward on each offline
 * check. Both methods hold the same lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QUARITRO;

static class OnlineLisansSaat
{
    static readonly string Klasor = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GALNETEC", "IMO_V3", "OnlineLisans");
    static readonly string SaatDosyasi = Path.Combine(
        Klasor, "saat.dat");
    static readonly object Kilit = new();
    /// <summary>
    /// Allowed backward drift in seconds, which is five minutes.
    /// </summary>
    const long Tolerans = 300;
    static long Oku()
    {
        // DPAPI with CurrentUser scope, so the file only decrypts for the same Windows user; an
        // altered file throws CryptographicException.
        byte[] veri = ProtectedData.Unprotect(File.ReadAllBytes(SaatDosyasi),
            null, DataProtectionScope.CurrentUser);
        return long.Parse(Encoding.UTF8.GetString(veri),
            CultureInfo.InvariantCulture);
    }
    static void Yaz(long zaman)
    {
        Directory.CreateDirectory(Klasor);
        byte[] veri = ProtectedData.Protect(Encoding.UTF8.GetBytes(zaman.ToString(
            CultureInfo.InvariantCulture)), null, DataProtectionScope.CurrentUser);
        // Writing a temporary file and moving it over the old one means an interrupted write
        // leaves the previous record rather than a partial file.
        string gecici = SaatDosyasi + ".tmp";
        File.WriteAllBytes(gecici, veri);
        File.Move(gecici, SaatDosyasi, true);
    }
    internal static bool KontrolEt(out string hata)
    {
        lock (Kilit)
        {
            hata = "";
            try
            {
                long yerel = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Without a record there is no reference time, so offline use is refused until an
                // online check writes one.
                if (!File.Exists(SaatDosyasi))
                {
                    hata = "Online dogrulama gerekli.";
                    return false;
                }
                long oncekiZaman = Oku();
                // For example, with a record of 10000, local time 9700 passes and 9699 fails.
                if (yerel < oncekiZaman - Tolerans)
                {
                    hata = "Bilgisayar saati geri alinmis.";
                    return false;
                }
                // The record never moves backwards, so a tolerated small drift does not lower it.
                long yeniZaman = Math.Max(yerel, oncekiZaman);
                Yaz(yeniZaman);
                return true;
            }
            catch (Exception)
            {
                hata = "Saat kaydi okunamadi.";
                return false;
            }
        }
    }
    internal static void SunucuSaatiniKaydet(long sunucuZamani)
    {
        lock (Kilit)
        {
            long yerel = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // This throws instead of returning false; in KontrolEtAsync the throw reaches the
            // outer catch, which falls back to the offline check.
            if (Math.Abs(yerel - sunucuZamani) > Tolerans)
                throw new InvalidOperationException(
                    "Sunucu ve bilgisayar saati uyusmuyor.");
            Yaz(Math.Max(yerel, sunucuZamani));
        }
    }
}
