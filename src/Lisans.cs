/*
 * Decides whether the application may run, from a trial record, signed offline codes, offline
 * transition codes and the state held by DemoSunucu and OnlineLisansYonetici. All local state
 * lives under one registry key: Start, Last and Device for the trial and clock record; License and
 * OfflineTransition for stored codes; OfflineTransitionBlocked, Merkezi and LastClockFixIssued as
 * flags. Kontrol and OtomatikKontrol pick a path in a fixed priority order: a transition code,
 * then a manual code, then central decisions, then the online session. Dogrula checks every signed
 * code. AktifEt routes an entered code by its type to clock repair, transition activation or
 * manual activation.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QUARITRO;

/// <summary>
/// Holds no fields, so every member rereads the registry and the static state of DemoSunucu and
/// OnlineLisansYonetici. Results can change between two calls in one flow.
/// </summary>
internal static class Lisans
{
    /// <summary>
    /// Several readers open this key with CreateSubKey rather than OpenSubKey, so even a read
    /// leaves the key in place.
    /// </summary>
    private const string Key = @"Software\GALNETEC\IMO_V3\Trial";
    /// <summary>
    /// YerelKontrol returns this text when the clock went back. SaatKaydiniDuzelt compares
    /// Kontrol's message against it to decide whether a clock-fix code may be used.
    /// </summary>
    internal const string SaatGeriAlindiMesaji = "Bilgisayar tarihi geri alınmış.";

    internal static bool Merkezi
    {
        get
        {
            // Order matters: an offline grant always wins, then a central decision, and only then
            // the locally remembered markers.
            if (DemoSunucu.OfflineYetki.HasValue) return false;
            if (DemoSunucu.KararAlindi) return DemoSunucu.YillikLisansVar;
            using RegistryKey anahtar = Registry.CurrentUser.CreateSubKey(Key);
            // Any one marker is enough: the Merkezi flag, a stored decision, or a stored online
            // licence.
            return anahtar.GetValue("Merkezi") is not null ||
                OnlineLisansDepo.KararOku() is not null ||
                OnlineLisansDepo.LisansOku() is not null;
        }
    }

    internal static void MerkeziSec()
    {
        using RegistryKey anahtar = Registry.CurrentUser.CreateSubKey(Key);
        anahtar.SetValue("Merkezi", 1);
    }

    internal static string ManuelKod()
    {
        using RegistryKey anahtar = Registry.CurrentUser.CreateSubKey(Key);
        return anahtar.GetValue("License") as string ?? "";
    }

    /// <summary>
    /// Uses OpenSubKey, so a missing key yields an empty string without creating the key.
    /// </summary>
    private static string GecisKodu()
    {
        using RegistryKey? anahtar = Registry.CurrentUser.OpenSubKey(Key);
        return anahtar?.GetValue("OfflineTransition") as string ?? "";
    }

    internal static bool OfflineGecisKayitli => !string.IsNullOrEmpty(GecisKodu());
    /// <summary>
    /// True only while a transition code is stored and the centre has not set the block flag.
    /// </summary>
    private static bool GecisSecili
    {
        get
        {
            if (!OfflineGecisKayitli) return false;
            using RegistryKey? anahtar = Registry.CurrentUser.OpenSubKey(Key);
            return anahtar?.GetValue("OfflineTransitionBlocked") is null;
        }
    }

    /// <summary>
    /// Does nothing without a stored transition code. Otherwise a central "no" sets the block flag
    /// and a "yes" removes it, which turns GecisSecili off or on.
    /// </summary>
    internal static void OfflineGecisMerkezKarariniUygula(bool yetkili)
    {
        if (!OfflineGecisKayitli) return;
        using RegistryKey anahtar = Registry.CurrentUser.CreateSubKey(Key);
        if (yetkili) anahtar.DeleteValue("OfflineTransitionBlocked", false);
        else anahtar.SetValue("OfflineTransitionBlocked", 1);
    }

    /// <summary>
    /// A transition code may be entered only when licensing is central or an offline grant exists,
    /// and no central session is still within its end time.
    /// </summary>
    internal static bool OfflineGecisGirilebilir =>
        (Merkezi || DemoSunucu.OfflineYetki.HasValue) && !GecerliMerkeziOturum();

    /// <summary>
    /// While offline, the session ends at the earlier of Bitis and OfflineBitis. Both are compared
    /// as Unix seconds against the current UTC time.
    /// </summary>
    private static bool GecerliMerkeziOturum()
    {
        if (DemoSunucu.OfflineYetki.HasValue || !OnlineLisansYonetici.Aktif) return false;
        long bitis = OnlineLisansYonetici.Bitis;
        if (OnlineLisansYonetici.Cevrimdisi) bitis = Math.Min(bitis, OnlineLisansYonetici.OfflineBitis);
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < bitis;
    }
    /// <summary>
    /// Checks against the current UTC time only. Unlike YerelKontrol, it neither compares with nor
    /// updates the stored Last value, so it cannot detect a clock that went back.
    /// </summary>
    internal static bool GecerliManuelLisans()
    {
        if (GecisSecili)
            return Dogrula(GecisKodu(), DateTime.UtcNow.Ticks, out _, out _, true).ok;
        string token = ManuelKod();
        return !string.IsNullOrEmpty(token) && Dogrula(token, DateTime.UtcNow.Ticks).ok;
    }
    /// <summary>
    /// An offline grant allows manual codes even under central licensing. Otherwise codes are
    /// refused once licensing is central or DemoSunucu reports a block.
    /// </summary>
    internal static bool OfflineKodGirilebilir =>
        DemoSunucu.OfflineYetki.HasValue || (!Merkezi && !DemoSunucu.MerkezEngeliVar);
    /// <summary>
    /// The local path is chosen either by an unblocked transition code without a live central
    /// session, or by a stored manual code while manual codes are allowed.
    /// </summary>
    internal static bool ManuelLisansSecili => (GecisSecili && !GecerliMerkeziOturum()) ||
        (OfflineKodGirilebilir && !string.IsNullOrEmpty(ManuelKod()));
    /// <summary>
    /// With no offline grant, any code passes. With a grant, the code needs a non-empty owner. Its
    /// start, rounded up to whole Unix seconds, must equal the first grant value, and its end,
    /// rounded down, must not exceed the second. Example: a start 1.0000005 s after the epoch
    /// rounds up to 2.
    /// </summary>
    private static bool OfflineYetkiyleUyumlu(long start, long end, string owner)
    {
        if (DemoSunucu.OfflineYetki is not var (days, price)) return true;
        long epoch = DateTime.UnixEpoch.Ticks;
        return owner.Length > 0 && start >= epoch && end > epoch &&
            (start - epoch + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond == days &&
            (end - epoch) / TimeSpan.TicksPerSecond <= price;
    }

    /// <summary>
    /// Returns whether the program may run, the whole days left and a message. The first matching
    /// case decides the result.
    /// </summary>
    internal static (bool ok, int days, string message) Kontrol()
    {
        // A transition code outranks a stored manual code, but only while no central session is
        // valid.
        if (GecisSecili && !GecerliMerkeziOturum()) return YerelKontrol(true);
        if (ManuelLisansSecili) return YerelKontrol();
        if (DemoSunucu.OfflineYetki.HasValue)
            return (false, 0, "Bu cihaz için Offline lisans tanımlandı. Lisans kodunu girin.");
        // A central decision without a yearly licence falls back to the demo state when the demo
        // is approved; otherwise it returns DemoSunucu's message.
        if (DemoSunucu.KararAlindi && !DemoSunucu.YillikLisansVar)
            return DemoSunucu.Onay ? DemoSunucu.Durum() :
                (false, 0, DemoSunucu.Mesaj);
        bool lisansVar = !string.IsNullOrEmpty(ManuelKod());
        if (!lisansVar && DemoSunucu.Onay) return DemoSunucu.Durum();
        if (DemoSunucu.KararAlindi && !DemoSunucu.YillikLisansVar && !lisansVar)
            return (false, 0, DemoSunucu.Mesaj);
        if (!lisansVar && !OnlineLisansYonetici.Aktif)
            return (false, 0, DemoSunucu.Mesaj + " | " + OnlineLisansYonetici.Mesaj);
        // The clock check runs before the expiry test, so a clock that was set back fails here
        // even if the session end is still ahead.
        if (!OnlineLisansSaat.KontrolEt(out string message)) return (false, 0, message);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long bitis = OnlineLisansYonetici.Bitis;
        if (OnlineLisansYonetici.Cevrimdisi) bitis = Math.Min(bitis, OnlineLisansYonetici.OfflineBitis);
        if (!OnlineLisansYonetici.Aktif || now >= bitis)
            return (false, 0, "Merkezi lisans doğrulaması gerekli. " + OnlineLisansYonetici.Mesaj);
        // Days are counted up to Bitis. Example: 90,000 seconds left is 1.04 days, which rounds up
        // to 2.
        int kalan = (int)Math.Ceiling((OnlineLisansYonetici.Bitis - now) / 86400d);
        return (true, kalan, $"{OnlineLisansYonetici.LisansTuru} lisans – {kalan} gün kaldı");
    }
    /// <summary>
    /// The owner comes from the same priority as Kontrol. A central owner is shown only when
    /// Kontrol currently succeeds.
    /// </summary>
    internal static string LisansSahibi()
    {
        if (ManuelLisansSecili) return YerelSahip();
        if (DemoSunucu.OfflineYetki.HasValue) return "Geçerli lisans yok";
        if (DemoModu) return MusteriKimligi.KayitSahibi();
        return !Merkezi ? YerelSahip() : !Kontrol().ok ? "Geçerli lisans yok" :
            OnlineLisansYonetici.LisansSahibi;
    }
    /// <summary>
    /// With an offline grant, no network call is made and the local result is returned.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> MerkeziKontrol(bool enroll = false)
    {
        if (DemoSunucu.OfflineYetki.HasValue) return Kontrol().ok;
        // Marks central licensing before the call when enrolling or already central, so the choice
        // is kept even if the call fails.
        if (enroll || Merkezi) MerkeziSec();
        bool sonuc = await OnlineLisansYonetici.KontrolEtAsync(enroll, true);
        // After the call, a success or any stored decision also marks central licensing, so later
        // checks take the central path.
        if (sonuc || OnlineLisansDepo.KararOku() is not null) MerkeziSec();
        return sonuc;
    }
    /// <summary>
    /// True when the demo is approved, there is no yearly licence, and no valid manual or
    /// transition code exists.
    /// </summary>
    internal static bool DemoModu => DemoSunucu.Onay &&
        !DemoSunucu.YillikLisansVar && !GecerliManuelLisans();

    /// <summary>
    /// Demo, local and offline-grant cases are answered from Kontrol without a network call.
    /// Central checks run only when a yearly licence exists or licensing is already central.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> OtomatikKontrol()
    {
        if (DemoSunucu.Onay && !DemoSunucu.YillikLisansVar) return Kontrol().ok;
        if (ManuelLisansSecili || DemoSunucu.OfflineYetki.HasValue) return Kontrol().ok;
        if (DemoSunucu.KararAlindi && !DemoSunucu.YillikLisansVar)
            return false;

        if (!DemoSunucu.YillikLisansVar && !Merkezi) return false;
        if (await MerkeziKontrol()) return true;

        // Enrolls only as a fallback: when a yearly licence exists but no DogrulamaNo is stored
        // yet, it repeats the call with enroll set and the second argument false.
        if (!DemoSunucu.YillikLisansVar || !string.IsNullOrEmpty(OnlineLisansYonetici.DogrulamaNo))
            return false;

        bool sonuc = await OnlineLisansYonetici.KontrolEtAsync(true, false);
        if (sonuc || OnlineLisansDepo.KararOku() is not null) MerkeziSec();
        return sonuc;
    }

    /// <summary>
    /// Gives a device identifier: SHA-256 of the machine GUID from the 64-bit HKLM view behind a
    /// fixed prefix, as uppercase hex. Every code's device field must equal it exactly.
    /// </summary>
    internal static string Cihaz()
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Throws when the GUID is missing. Callers inside Dogrula's try block then get the generic
        // invalid-code message.
        string machineId = key?.GetValue("MachineGuid") as string ??
            throw new InvalidOperationException("Bilgisayar kimliği okunamadı.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("IMO-V3|" + machineId)));
    }

    internal static (bool ok, int days, string message) YerelKontrol()
        => YerelKontrol(false);

    /// <summary>
    /// Runs the trial and clock guard, then checks the transition code, the stored manual code or
    /// the trial days. It also moves Last forward on each call.
    /// </summary>
    private static (bool ok, int days, string message) YerelKontrol(bool transition)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key);
        var now = DateTime.UtcNow;
        long nowTicks = now.Ticks;
        string device = Cihaz();

        string? startValue = key.GetValue("Start") as string;
        string? lastValue = key.GetValue("Last") as string;
        string? saved = key.GetValue("Device") as string;

        // The record is created only when all three values are missing. If only one or two exist,
        // nothing is written and the check below rejects the record.
        if (startValue is null && lastValue is null && saved is null)
        {
            key.SetValue("Start", nowTicks.ToString());
            key.SetValue("Last", nowTicks.ToString());
            key.SetValue("Device", device);
            startValue = lastValue = nowTicks.ToString();
            saved = device;
        }

        // A record copied from another device, unparsable numbers, or Last before Start all make
        // the record invalid.
        if (saved != device || !long.TryParse(startValue, out long start) ||
            !long.TryParse(lastValue, out long last) || start <= 0 || last < start || last > DateTime.MaxValue.Ticks)
            return (false, 0, "Deneme kaydı geçersiz.");

            // Allows five minutes of clock drift. Example: with Last at 12:00, a clock at 11:56
            // passes, but one at 11:54 returns the clock-rollback message.
            if (nowTicks < Math.Max(last, start) - TimeSpan.FromMinutes(5).Ticks ||
                nowTicks < start) return (false, 0, SaatGeriAlindiMesaji);

        // Last only ever grows, so a codes' expiry and the trial are measured from the latest time
        // ever seen, not the possibly rolled-back clock.
        key.SetValue("Last", Math.Max(nowTicks, last).ToString());
        if (transition)
        {
            // The transition code is checked at the same clamped time as manual codes.
            var gecis = Dogrula(GecisKodu(), Math.Max(nowTicks, last), out _, out _, true);
            return gecis;
        }
        string? token = key.GetValue("License") as string;
        if (!string.IsNullOrEmpty(token))
            return Dogrula(token, Math.Max(nowTicks, last));

        const int ucretsizGun = 0;
        const double temelDemoGun = 15;
        // The trial has 15 days measured from Start. Example: 3.2 days elapsed gives ceil(11.8) =
        // 12. After 15 days the count is clamped at 0 and ok is false.
        var gecen = TimeSpan.FromTicks(Math.Max(nowTicks, last) - start);
        int kalan = Math.Max(ucretsizGun, (int)Math.Ceiling(temelDemoGun - gecen.TotalDays));
        return (kalan > 0, kalan,
            kalan > 0 ? $"Deneme sürümü – {kalan} gün kaldı" : "15 günlük deneme süresi doldu.");
    }

    internal static (bool ok, int days, string message) Dogrula(string token, long now)
        => Dogrula(token, now, out _, out _);

    /// <summary>
    /// A token is base64 payload, a dot, then a base64 RSA signature. The payload is UTF-8 fields
    /// separated by '|': type, device, start ticks, end ticks, and, for current formats, a base64
    /// owner. Any exception inside ends in the generic invalid-code result.
    /// </summary>
    private static (bool ok, int days, string message) Dogrula(string token, long now, out long bitis, out string sahip, bool transition = false)
    {
        bitis = 0; sahip = "";
        try
        {
            // The length limit applies to the untrimmed text; the split uses the trimmed text.
            string[] parcalar = token.Trim().Split('.');
            if (parcalar.Length != 2 || token.Length > 8192) throw new FormatException();
            byte[] data = Convert.FromBase64String(parcalar[0]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(@"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxPDN9t/Ib2zEvVQfd7bW
qlCyc1izc4G/aawSWuRmOZlaRq1B01wKg+zWP2BSEB8QJEUSRi5O7JFzavbOQBfN
+dcf7tVmCWH99vAgxbD9jBSl5HnvZs2ndhIeqcAoQJF4WZZIZkDw+7J5klNkf+I4
8DkUvHCUcH9rGxZwA3lOFmmp8Qt8FHcb1Ky6zgw0ndtBm7KGMsmHC0kxzoZcUKM6
jR1cxeazZcmOb9M2blI0AfEysv8cbbag4Fds2BuHkQlGXGHk5azG4GpWm4i2du+e
NAoEV85mApeXKZddKwcUY80crpiTzoBd13s6+y1sJ28+AUG+5ALQ2DOE1bogGXs6
HzBNycVLENQOxE8DOLNWQz5BCtx2+NWT6gU0BWMFkahH/n7wyCcRf24p8w+pt1a9
nHNskwxMBnIjkr7xKpj9X1dUMh3GQAb9h6KuKzf0TGaYKhI7CTicrdLwmRPvCL1L
A966x1JW6HPoUgau4TRiczgGTJ6VbjbfMjgAurAWoLypAgMBAAE=
-----END PUBLIC KEY-----");
            // The signature is verified over the raw payload bytes with SHA-256 and PKCS#1 v1.5
            // before any field is read.
            if (!rsa.VerifyData(data, Convert.FromBase64String(parcalar[1]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return (false, 0, "Lisans imzası geçersiz.");
            string[] alanlar = Encoding.UTF8.GetString(data).Split('|');
            bool istenenTur = alanlar.Length == 5 &&
                alanlar[0] == (transition ? "IMO-OFFLINE-GECIS-V1" : "IMO-LIC-V3");
            // Four-field V1 and V2 codes are still accepted for manual licences but never as
            // transition codes. They carry no owner.
            bool v1Odemeli = !transition && alanlar.Length == 4 &&
                (alanlar[0] == "IMO-LIC-V1" || alanlar[0] == "IMO-LIC-V2");
            if (!istenenTur && !v1Odemeli)
                return (false, 0, transition ? "İmzalı Offline geçiş kodu gerekli." : "Lisans kodu türü geçersiz.");
            if (alanlar[1] != Cihaz()) return (false, 0, "Lisans bu bilgisayara ait değil.");
            // Start and end are tick values with start before end. A V1 code must span exactly 365
            // days.
            if (!long.TryParse(alanlar[2], out long start) || !long.TryParse(alanlar[3], out long end) ||
                start <= 0 || end > DateTime.MaxValue.Ticks || end <= start ||
                (alanlar[0] == "IMO-LIC-V1" &&
                end - start != TimeSpan.FromDays(365).Ticks)) throw new FormatException();
            if (istenenTur)
            {
                // The strict decoder throws on invalid UTF-8, so a corrupt owner ends in the catch
                // block like any other format error.
                sahip = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(alanlar[4]));
                if (string.IsNullOrWhiteSpace(sahip) || sahip.Length > 200 || sahip.Any(char.IsControl))
                    throw new FormatException();
            }
            // A legacy code has an empty owner, so it always fails here while an offline grant
            // exists.
            if (!OfflineYetkiyleUyumlu(start, end, sahip))
                return (false, 0, "Kod, merkezdeki Offline lisans tarihleriyle eşleşmiyor.");
            // The end is output before the date checks, so callers in AktifEt receive it even for
            // a code that has expired or not yet started.
            bitis = end;
            if (now < start) return (false, 0, "Lisans başlangıç tarihi henüz gelmedi.");
            if (now >= end) return (false, 0, "Yıllık lisans süresi doldu.");
            // Partial days round up. Example: 10.1 days left shows as 11.
            int kalanGun = (int)Math.Ceiling(TimeSpan.FromTicks(end - now).TotalDays);
            return (true, kalanGun,
                $"Yıllık lisans – {kalanGun} gün kaldı | {new DateTime(start):dd.MM.yyyy} – {new DateTime(end):dd.MM.yyyy} (UTC)");
        }
        catch
        {
            return (false, 0, "Lisans kodu veya doğrulama anahtarı geçersiz.");
        }
    }

    /// <summary>
    /// Runs YerelKontrol first, so it also moves Last forward. It then reads the owner from the
    /// code on the chosen path.
    /// </summary>
    internal static string YerelSahip()
    {
        bool transition = GecisSecili && !GecerliMerkeziOturum();
        if (!YerelKontrol(transition).ok) return "Geçerli lisans yok";
        using var key = Registry.CurrentUser.CreateSubKey(Key);
        string? token = transition ? GecisKodu() : key.GetValue("License") as string;
        if (string.IsNullOrEmpty(token)) return MusteriKimligi.KayitSahibi();
        // A valid legacy code has no owner and gets its own label. A missing or unparsable Last
        // gives the no-licence text.
        return long.TryParse(key.GetValue("Last") as string, out long last)
            ? Dogrula(token, Math.Max(DateTime.UtcNow.Ticks, last), out _, out string isim, transition).ok
                ? string.IsNullOrEmpty(isim) ? "Eski lisans (isim kayıtlı değil)" : isim
                : "Geçerli lisans yok"
            : "Geçerli lisans yok";
    }

    /// <summary>
    /// Reads the type field without checking the signature. It is used only to route the code; each
    /// route verifies the signature itself. A malformed token yields an empty string, which routes
    /// to manual activation.
    /// </summary>
    private static string KodTuru(string token)
    {
        if (token.Length > 8192) return "";
        int sep = token.IndexOf('.');
        if (sep <= 0) return "";
        try
        {
            byte[] data = Convert.FromBase64String(token[..sep]);
            return Encoding.UTF8.GetString(data).Split('|')[0];
        }
        catch (FormatException) { return ""; }
    }

    private static string SaatKaydiniDuzelt(string token)
    {
        // A clock fix is accepted only while the local path is chosen and Kontrol is failing with
        // exactly the clock-rollback message.
        if (!ManuelLisansSecili || Kontrol().message != SaatGeriAlindiMesaji)
            throw new InvalidOperationException(
                "Saat düzeltme kodu yalnızca Offline lisansın saat kilidinde kullanılabilir.");
        string[] parcalar = token.Split('.');
        if (parcalar.Length != 2) throw new InvalidOperationException("Saat düzeltme kodu geçersiz.");
        byte[] data = Convert.FromBase64String(parcalar[0]);
        using (var rsa = RSA.Create())
        {
            rsa.ImportFromPem(@"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxPDN9t/Ib2zEvVQfd7bW
qlCyc1izc4G/aawSWuRmOZlaRq1B01wKg+zWP2BSEB8QJEUSRi5O7JFzavbOQBfN
+dcf7tVmCWH99vAgxbD9jBSl5HnvZs2ndhIeqcAoQJF4WZZIZkDw+7J5klNkf+I4
8DkUvHCUcH9rGxZwA3lOFmmp8Qt8FHcb1Ky6zgw0ndtBm7KGMsmHC0kxzoZcUKM6
jR1cxeazZcmOb9M2blI0AfEysv8cbbag4Fds2BuHkQlGXGHk5azG4GpWm4i2du+e
NAoEV85mApeXKZddKwcUY80crpiTzoBd13s6+y1sJ28+AUG+5ALQ2DOE1bogGXs6
HzBNycVLENQOxE8DOLNWQz5BCtx2+NWT6gU0BWMFkahH/n7wyCcRf24p8w+pt1a9
nHNskwxMBnIjkr7xKpj9X1dUMh3GQAb9h6KuKzf0TGaYKhI7CTicrdLwmRPvCL1L
A966x1JW6HPoUgau4TRiczgGTJ6VbjbfMjgAurAWoLypAgMBAAE=
-----END PUBLIC KEY-----");
            if (!rsa.VerifyData(data, Convert.FromBase64String(parcalar[1]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidOperationException("Saat düzeltme kodunun imzası geçersiz.");
        }
        string[] a = Encoding.UTF8.GetString(data).Split('|');
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The payload has six fields: type, device, start and end as Unix seconds, and issued and
        // expires. It must be valid exactly 900 seconds from issue, issued no more than 120
        // seconds ahead of this clock, and not yet expired.
        if (a.Length != 6 || a[0] != "IMO-CLOCK-FIX-V1" || a[1] != Cihaz() ||
            !long.TryParse(a[2], out long start) || !long.TryParse(a[3], out long end) ||
            !long.TryParse(a[4], out long issued) || !long.TryParse(a[5], out long expires) ||
            start <= 0 || issued < start || issued >= end || issued <= 0 ||
            issued > now + 120 || expires <= issued || expires - issued != 900 || now >= expires)
            throw new InvalidOperationException(
                "Saat düzeltme kodu bu cihaz için geçerli değil veya süresi doldu. Windows saatini kontrol edin.");

        // Unlike Kontrol, the fix targets the transition code whenever one is selected, without
        // checking for a central session.
        bool transition = GecisSecili;
        string aktifToken = transition ? GecisKodu() : ManuelKod();
        // The active code is verified at the later of this clock and the issue time, so a clock
        // still behind cannot make it look not yet started.
        long checkTicks = DateTimeOffset.FromUnixTimeSeconds(Math.Max(now, issued)).UtcDateTime.Ticks;
        var kontrol = Dogrula(aktifToken, checkTicks, out long currentEnd, out _, transition);
        if (!kontrol.ok) throw new InvalidOperationException(kontrol.message);
        var tokenParts = aktifToken.Trim().Split('.');
        // Rereads the active code's start ticks from its payload, because Dogrula gives out only
        // the end.
        long lefts = long.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(tokenParts[0])).Split('|')[2],
            NumberStyles.Integer, CultureInfo.InvariantCulture);
        long epochTicks = DateTime.UnixEpoch.Ticks;
        // Ticks become Unix seconds the same way as in OfflineYetkiyleUyumlu: start rounded up,
        // end rounded down. The fix must name the active licence's exact dates.
        if ((lefts - epochTicks + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond != start ||
            (currentEnd - epochTicks) / TimeSpan.TicksPerSecond != end)
            throw new InvalidOperationException(
                "Saat düzeltme kodu, cihazda etkin olan lisansın tarihleriyle eşleşmiyor.");

        using var key = Registry.CurrentUser.CreateSubKey(Key);
        // A Start that is missing or later than now blocks the fix.
        if (!long.TryParse(key.GetValue("Start") as string, out long localStart) ||
            localStart > DateTime.UtcNow.Ticks)
            throw new InvalidOperationException("Yerel başlangıç kaydı onaylanan tarihle uyumlu değil. Teknik destekle görüşün.");
        // The issue time of the last applied fix is stored as a QWord. A fix is accepted only if
        // it was issued later, so each code works once, in issue order.
        if (key.GetValue("LastClockFixIssued") is long last && issued <= last)
            throw new InvalidOperationException("Bu saat düzeltme kodu daha önce kullanılmış veya daha yeni bir kod uygulanmış.");
        key.SetValue("LastClockFixIssued", issued, RegistryValueKind.QWord);
        // Replacing Last with the verified time removes the rollback lock. Issued is at most 120
        // seconds ahead, so the five-minute tolerance then passes. The end date is unchanged.
        key.SetValue("Last", checkTicks.ToString());
        return "Saat kaydı düzeltildi. Lisansın mevcut bitiş tarihi korundu.";
    }

    /// <summary>
    /// Validates and stores an entered code, or returns a confirmation message. Every refusal is
    /// thrown as InvalidOperationException carrying a user message.
    /// </summary>
    internal static string AktifEt(string token)
    {
        token = token.Trim();
        string tur = KodTuru(token);
        if (tur == "IMO-CLOCK-FIX-V1") return SaatKaydiniDuzelt(token);
        bool transition = tur == "IMO-OFFLINE-GECIS-V1";
        // Each code kind has its own gate: transition codes need OfflineGecisGirilebilir, other
        // codes need OfflineKodGirilebilir.
        if (transition ? !OfflineGecisGirilebilir : !OfflineKodGirilebilir)
            throw new InvalidOperationException(transition
                ? "Offline geçiş şu anda kullanılamıyor."
                : "Merkezi lisans için imzalı Offline geçiş kodu gerekir.");
        using var key = Registry.CurrentUser.CreateSubKey(Key);
        // A block set by the centre stops new transition codes unless an offline grant exists.
        if (transition && key.GetValue("OfflineTransitionBlocked") is not null &&
            DemoSunucu.OfflineYetki is null)
            throw new InvalidOperationException(
                "Merkez bu Offline yetkiyi durdurdu. İnternet bağlantısıyla lisansı doğrulayın.");
        // Called only for its side effects: it creates a missing trial record and moves Last
        // forward before the record is checked again below.
        YerelKontrol();
        var now = DateTime.UtcNow;
        long nowTicks = now.Ticks;
        // Rechecks the record directly. The condition with Math.Max reduces to the same
        // five-minute rule as in YerelKontrol, and the device must match.
        if (!long.TryParse(key.GetValue("Last") as string, out long last) ||
            !long.TryParse(key.GetValue("Start") as string, out long start) ||
            start <= 0 || last < start || nowTicks < start || last > DateTime.MaxValue.Ticks ||
            nowTicks < Math.Max(nowTicks, last) - TimeSpan.FromMinutes(5).Ticks ||
            key.GetValue("Device") as string != Cihaz())
            throw new InvalidOperationException("Deneme kaydı veya bilgisayar tarihi geçersiz.");
        // The new code is checked at the latest time seen, so a clock that was set back cannot
        // activate an expired code.
        long referenceTicks = Math.Max(nowTicks, last);
        var result = Dogrula(token, referenceTicks, out long bitis, out string sahip, transition);
        if (!result.ok) throw new InvalidOperationException(result.message);
        string current = transition ? GecisKodu() : ManuelKod();
        if (!string.IsNullOrEmpty(current))
        {
            // The validity result of the current code is ignored. Its end still counts even if it
            // has expired, because Dogrula outputs the end before checking the dates.
            Dogrula(current, referenceTicks, out long currentBitis, out string currentOwner, transition);
            if (!string.IsNullOrEmpty(currentOwner) && string.IsNullOrEmpty(sahip))
                throw new InvalidOperationException("İsimli lisans eski formata dönüştürülemez.");
            // A code may replace the stored one only if it does not end earlier. A named licence
            // can never be replaced by an ownerless legacy code.
            if (currentBitis > bitis) throw new InvalidOperationException("Mevcut lisans daha uzun süreli.");
        }
        // A manual code may replace a working transition code only if it is named and ends no
        // earlier.
        if (!transition && GecisSecili && Dogrula(GecisKodu(), referenceTicks, out long transitionBitis, out string transitionOwner, true).ok)
        {
            if (transitionBitis > bitis || string.IsNullOrEmpty(sahip))
                throw new InvalidOperationException("Bu kod mevcut Offline geçiş lisansının yerine kullanılamaz.");
        }
        key.SetValue(transition ? "OfflineTransition" : "License", token.Trim());
        // Storing a manual code removes any transition code. Any successful activation also clears
        // the block flag.
        if (!transition) key.DeleteValue("OfflineTransition", false);
        key.DeleteValue("OfflineTransitionBlocked", false);
        return transition ? "Offline geçiş etkinleştirildi. " + result.message : result.message;
    }
}
