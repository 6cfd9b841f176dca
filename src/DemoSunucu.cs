/*
 * Decides whether the trial may run by posting a DPAPI-protected customer record to a central
 * server and saving its decision under a per-user registry key. GuncelleIc resets the static
 * state, then applies the server's demo window, offline license window or refusal. When the
 * network or server is unavailable it falls back to YerelDemoDene, which rebuilds the demo end
 * from registry values saved by an earlier approved run. Callers read the outcome through static
 * properties and through Durum, which both depend on the shared bitis end time; Guncelle
 * serializes runs and each run ends by logging its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace QUARITRO;

/// <summary>Offline sözlü demo ve merkez karar yardımcıları.</summary>
internal static class DemoSunucu
{
    /// <summary>
    /// Shared client; when a request passes 12 seconds it ends in TaskCanceledException, which the
    /// fallback catch in GuncelleIc handles.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Per-user key holding Start, Last, Device, DemoMerkezBitis, DemoMerkezKarari and the two
    /// offline window values; Start, Last and DemoMerkezBitis are stored as tick strings.
    /// </summary>
    private const string TrialKey = @"Software\GALNETEC\IMO_V3\Trial";
    /// <summary>
    /// Demo end in UTC ticks, shared by YerelDemoDene, GuncelleIc and Durum; while it is zero,
    /// Durum reports 0 days and the expiry message.
    /// </summary>
    private static long bitis;
    internal const string OfflineKodMesaji = "Bu cihaz için Offline lisans tanımlandı. Lisans kodunu girin.";
    internal static bool Cevrimdisi { get; private set; }
    internal static bool MerkezeUlasilamiyor { get; private set; }
    /// <summary>
    /// True when the stored central decision is one of three values that forbid starting a demo
    /// offline.
    /// </summary>
    internal static bool MerkezEngeliVar
    {
        get
        {
            using var yerel = Registry.CurrentUser.OpenSubKey(TrialKey);
            return yerel?.GetValue("DemoMerkezKarari") is string karar && (karar is "rejected" or "review_pending" or "paid_license");
        }
    }

    /// <summary>
    /// Returns the offline window only when the stored decision is paid_license, both values are
    /// QWord longs and the current Unix second lies in [start, end); otherwise null.
    /// </summary>
    internal static (long Baslangic, long Bitis)? OfflineYetki
    {
        get
        {
            using var yerel = Registry.CurrentUser.OpenSubKey(TrialKey);
            if (yerel?.GetValue("DemoMerkezKarari") is not "paid_license") return null;
            // The values are written with RegistryValueKind.QWord, so GetValue yields long; a
            // value of any other kind fails the pattern and gives null.
            if (yerel.GetValue("OfflineYetkiBaslangic") is not long baslangic
                || yerel.GetValue("OfflineYetkiBitis") is not long son) return null;
            var simdi = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return baslangic > 0 && baslangic <= simdi && son > simdi ? (baslangic, son) : null;
        }
    }

    /// <summary>
    /// Classifies an exception as a connectivity failure, which selects the local fallback instead
    /// of an error message.
    /// </summary>
    private static bool BaglantiHatasi(Exception error)
    {
        // Only the outer exception's HttpRequestError is checked here; the loop below walks the
        // whole InnerException chain for socket codes.
        if (error is HttpRequestException http
            && http.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError)
            return true;
        if (error is TaskCanceledException) return true;
        for (Exception? current = error; current is not null; current = current.InnerException)
            if (current is System.Net.Sockets.SocketException socket
                && socket.SocketErrorCode is
                    System.Net.Sockets.SocketError.AddressNotAvailable
                    or System.Net.Sockets.SocketError.NetworkDown
                    or System.Net.Sockets.SocketError.NetworkUnreachable
                    or System.Net.Sockets.SocketError.TimedOut
                    or System.Net.Sockets.SocketError.HostUnreachable
                    or System.Net.Sockets.SocketError.HostNotFound
                    or System.Net.Sockets.SocketError.TryAgain
                    or System.Net.Sockets.SocketError.NoData)
                return true;
        return false;
    }

    private static void YerelDemoDene()
    {
        // Set before the refusal checks, so callers see the server as unreachable even when the
        // offline demo is refused.
        MerkezeUlasilamiyor = true;
        // A blocking central decision, Lisans.Merkezi or any manual code stops the offline demo
        // before registry values are read.
        if (MerkezEngeliVar || Lisans.Merkezi || !string.IsNullOrEmpty(Lisans.ManuelKod()))
        {
            Mesaj = "Çevrimdışı demo başlatılamadı. Mevcut lisans veya merkez kararı geçerli.";
            return;
        }
        string? bitisText;
        using (var yerel = Registry.CurrentUser.OpenSubKey(TrialKey))
            bitisText = yerel?.GetValue("DemoMerkezBitis") as string;
        // DemoMerkezBitis is stored after a server-approved demo, so a machine that was never
        // approved online cannot start the offline demo.
        if (!long.TryParse(bitisText, out var yerelBitis))
        {
            Mesaj = "Demo süresini başlatmak için bilgisayarı bir kez internete bağlayın.";
            return;
        }
        var yerelAna = Lisans.YerelKontrol();
        Mesaj = yerelAna.message;
        // On a failed local check Mesaj keeps the local check's text and Onay stays false from the
        // reset.
        if (!yerelAna.ok) return;
        using var key = Registry.CurrentUser.OpenSubKey(TrialKey);
        if (!long.TryParse(key?.GetValue("Start") as string, out var baslangic)) return;
        // The end is the earlier of Start plus 15 days and the server's stored end; for example a
        // Start 10 days ago with a stored end 3 days ahead gives 5 days left.
        bitis = Math.Min(baslangic + TimeSpan.FromDays(15).Ticks, yerelBitis);
        Cevrimdisi = true;
        Onay = bitis > DateTime.UtcNow.Ticks;
        Mesaj = Onay ? "Çevrimdışı demo" : "15 günlük demo süresi doldu.";
    }

    internal static (bool Onay, int KalanGun, string Mesaj) Durum()
    {
        var kalan = bitis - DateTime.UtcNow.Ticks;
        // Partial days round up: 1.2 days of ticks remaining gives 2, and any negative remainder
        // is clamped to 0.
        var gun = (int)Math.Max(0, Math.Ceiling(kalan / (double)TimeSpan.TicksPerDay));
        // Approval also needs time left now, so a demo that expired after the last update reports
        // false.
        return (Onay && kalan > 0, gun, gun <= 0
            ? "15 günlük demo süresi doldu."
            : $"{(Cevrimdisi ? "Çevrimdışı demo" : "Deneme sürümü")} – {gun} gün kaldı");
    }

    internal static bool Onay { get; private set; }
    internal static bool KararAlindi { get; private set; }
    internal static bool YillikLisansVar { get; private set; }
    internal static string? Mesaj { get; private set; }
    /// <summary>
    /// Set only on HTTP 400 with status invalid_field or invalid_data; HataliAlan then carries the
    /// server's field name when it is a string.
    /// </summary>
    internal static bool KayitDuzeltilmeli { get; private set; }
    internal static string? HataliAlan { get; private set; }

    internal static void Log(string message)
    {
        try
        {
            // Any failure in creating the folder, rotating or appending is swallowed by the empty
            // catch, so logging never breaks the caller.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALNETEC", "IMO_V3");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "lisans-v19.log");
            var file = new FileInfo(path);
            // Above 1,000,000 bytes the log is renamed to .old, replacing any earlier .old file,
            // and a new log starts.
            if (file.Exists && file.Length > 1_000_000) File.Move(path, path + ".old", true);
            File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " | OFFLINE-DEMO-V2 | " + message + Environment.NewLine);
        }
        catch { }
    }

    private static readonly SemaphoreSlim GuncelleKilit = new(1, 1);

    internal static async Task Guncelle()
    {
        // One run at a time, so a second call cannot reset the shared static state while another
        // run is still writing it.
        await GuncelleKilit.WaitAsync();
        try { await GuncelleIc(); }
        finally { GuncelleKilit.Release(); }
    }

    private static async Task GuncelleIc()
    {
        // All result state is cleared first so nothing from an earlier run survives an early
        // return or exception.
        Onay = false;
        YillikLisansVar = false;
        KararAlindi = false;
        Cevrimdisi = false;
        MerkezeUlasilamiyor = false;
        KayitDuzeltilmeli = false;
        HataliAlan = null;
        Mesaj = "Demo sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edin.";
        try
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALNETEC", "IMO_V3", "Musteri", "kayit.dat");
            var encrypted = File.ReadAllBytes(file);
            // CurrentUser scope means only the same Windows user can decrypt the record; a failure
            // reaches the general catch.
            var record = System.Security.Cryptography.ProtectedData.Unprotect(encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            using var doc = JsonDocument.Parse(record);
            var customer = new Dictionary<string, object?>();
            // GetProperty throws when a field is missing and GetString throws for non-string
            // values, both ending in the general catch.
            foreach (var property in new[] { "request_id", "product", "device", "company", "contact", "phone", "email", "location" })
                customer[property] = doc.RootElement.GetProperty(property).GetString();
            // The record must belong to this device, checked before any network use.
            if ((string?)customer["device"] != Lisans.Cihaz()) { Mesaj = "Müşteri kaydı cihazla eşleşmiyor."; return; }
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                YerelDemoDene();
                return;
            }
            using var key = Registry.CurrentUser.CreateSubKey(TrialKey);
            // The prior local start is sent only when stored for this device and lying between the
            // Unix epoch and now; the ticks are converted to Unix seconds.
            if (key.GetValue("Device") as string == Lisans.Cihaz()
                && long.TryParse(key.GetValue("Start") as string, out var onceki)
                && onceki >= DateTime.UnixEpoch.Ticks
                && onceki <= DateTime.UtcNow.Ticks)
                customer["local_demo_start"] = new DateTimeOffset(onceki, TimeSpan.Zero).ToUnixTimeSeconds();
            using var content = new StringContent(JsonSerializer.Serialize(customer), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(Sunucu.Adres("https://license.example/musteri_api.php"), content);
            // Rate limiting (429) and server errors (500 and above) are treated like being
            // offline.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
            {
                YerelDemoDene();
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                Mesaj = $"Demo kayıt servisi hata verdi (HTTP {(int)response.StatusCode}).";
                try
                {
                    // The error body is optional; unparseable JSON or a missing status is
                    // swallowed, leaving the HTTP code message.
                    using var hata = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var durum = hata.RootElement.GetProperty("status").GetString();
                    Mesaj += " " + durum;
                    if (response.StatusCode == System.Net.HttpStatusCode.BadRequest
                        && durum is "invalid_field" or "invalid_data")
                    {
                        KayitDuzeltilmeli = true;
                        if (hata.RootElement.TryGetProperty("field", out var alan) && alan.ValueKind == JsonValueKind.String)
                            HataliAlan = alan.GetString();
                    }
                }
                catch { }
                return;
            }
            using var doc2 = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var r = doc2.RootElement;
            // A missing or different api_version rejects the reply; a non-numeric value throws and
            // reaches the general catch.
            if (!r.TryGetProperty("api_version", out var version) || version.GetInt32() != 16)
            { Mesaj = "Sunucuda V16 musteri_api.php etkin değil."; return; }
            var decision = r.GetProperty("demo_decision").GetString() ?? "";
            if (decision is not ("demo_active" or "paid_license" or "rejected" or "demo_expired" or "review_pending"))
            { Mesaj = "Sunucu demo kararı geçersiz."; return; }
            YillikLisansVar = r.TryGetProperty("paid_license_exists", out var paid) && paid.ValueKind == JsonValueKind.True;
            KararAlindi = true;
            // The stored offline window is cleared on every accepted decision and rewritten only
            // for paid_license with valid starts and ends.
            key.DeleteValue("OfflineYetkiBitis", false);
            key.DeleteValue("OfflineYetkiBaslangic", false);
            key.SetValue("DemoMerkezKarari", decision);
            if (decision == "paid_license" && YillikLisansVar && r.TryGetProperty("offline_license", out var offline)
                && offline.ValueKind == JsonValueKind.Object
                && offline.GetProperty("starts").TryGetInt64(out var offlineBaslangic)
                && offline.GetProperty("ends").TryGetInt64(out var offlineBitis)
                && offlineBaslangic > 0 && offlineBitis > offlineBaslangic)
            {
                key.SetValue("OfflineYetkiBaslangic", offlineBaslangic, RegistryValueKind.QWord);
                key.SetValue("OfflineYetkiBitis", offlineBitis, RegistryValueKind.QWord);
            }
            // OfflineYetki rereads the registry just written, so it reflects this reply's window.
            Lisans.OfflineGecisMerkezKarariniUygula(OfflineYetki.HasValue);
            // The stored decision becomes paid_license, which makes MerkezEngeliVar block a later
            // offline demo.
            if (decision == "demo_active" && Lisans.OfflineGecisKayitli)
            { key.SetValue("DemoMerkezKarari", "paid_license"); Mesaj = "Merkez bu Offline yetkiyi doğrulamadı."; return; }
            if (decision == "demo_active" && r.GetProperty("demo_allowed").GetBoolean() && !YillikLisansVar)
            {
                var start = DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("demo_start").GetInt64()).UtcDateTime.Ticks;
                var end = DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("demo_end").GetInt64()).UtcDateTime.Ticks;
                var now = DateTime.UtcNow.Ticks;
                var serverTime = r.GetProperty("server_time").GetInt64();
                // Local and server clocks may differ by at most 300 seconds; 301 seconds of drift
                // rejects the demo.
                if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - serverTime) > 300)
                { Mesaj = "Bilgisayar saati sunucu ile uyumsuz (5 dakikadan fazla)."; return; }
                // The server start may be at most 5 minutes ahead, the end must be in the future
                // and the window no longer than 15 days.
                if (start > now + TimeSpan.FromMinutes(5).Ticks || end <= now || end > start + TimeSpan.FromDays(15).Ticks)
                { Mesaj = "Demo süresi veya bilgisayar saati geçersiz."; return; }
                // Last is the tick time of the previous approval; a clock more than 5 minutes
                // behind it is rejected.
                if (long.TryParse(key.GetValue("Last") as string, out var last) && now < last - TimeSpan.FromMinutes(5).Ticks)
                { Mesaj = "Bilgisayar saati önceki kayıttan geride. Tarih ve saati düzeltin."; return; }
                // A valid manual license that is not central leaves the demo unrecorded and Onay
                // false.
                if (Lisans.GecerliManuelLisans() && !Lisans.Merkezi)
                    return;
                OnlineLisansDepo.LisansSil();
                OnlineLisansDepo.KararSil();
                key.DeleteValue("Merkezi", false);
                // Keeping the earlier of the server start and the stored start stops the 15-day
                // window from moving later.
                if (key.GetValue("Device") as string == Lisans.Cihaz()
                    && long.TryParse(key.GetValue("Start") as string, out var oncekiBaslangic)
                    && oncekiBaslangic > 0 && oncekiBaslangic <= now)
                    start = Math.Min(start, oncekiBaslangic);
                key.SetValue("Start", Math.Min(start, now).ToString());
                key.SetValue("Last", now.ToString());
                key.SetValue("Device", Lisans.Cihaz());
                // Example: a stored start 4 days before the server's start, with the server end 15
                // days after its own start, ends 11 days after the server start.
                bitis = Math.Min(end, start + TimeSpan.FromDays(15).Ticks);
                // Saved for YerelDemoDene, which needs it to run an offline demo.
                key.SetValue("DemoMerkezBitis", bitis.ToString());
                Onay = bitis > now;
                Mesaj = Onay ? "15 günlük demo doğrulandı." : "15 günlük demo süresi doldu.";
                return;
            }
            // Remaining decisions map to messages; paid_license asks for a license code when a
            // valid offline window is stored.
            Mesaj = decision == "review_pending" ? "Bu cihaz için yeni müşteri talebi yönetici onayı bekliyor. Mevcut müşterinizle eşleştirilmesini isteyin."
                : decision == "paid_license" ? OfflineYetki.HasValue ? OfflineKodMesaji : "Sunucuda bu cihaz için yıllık lisans kaydı var; demo verilemez."
                : decision == "rejected" ? "Müşteri kaydı reddedilmiş."
                : decision == "demo_expired" ? "15 günlük demo süresi doldu."
                : "Sunucu demo kararı tutarsız.";
        }
        catch (HttpRequestException error) when (BaglantiHatasi(error))
        {
            // Name resolution, connection and listed socket errors fall back to the local demo.
            YerelDemoDene();
        }
        catch (HttpRequestException error)
        {
            // Any other HttpRequestException is reported with its message and no fallback.
            Mesaj = "Merkezi bağlantı doğrulanamadı (OFFLINE-DEMO-V2): " + error.Message;
        }
        catch (TaskCanceledException)
        {
            // Timeouts from the 12-second client limit arrive here and fall back to the local
            // demo.
            YerelDemoDene();
        }
        catch (Exception error)
        {
            // Covers file, decryption and JSON shape errors; Onay is cleared again in case it was
            // set.
            Onay = false;
            Mesaj = "Demo doğrulama hatası: " + error.GetType().Name + " - " + error.Message;
        }
        finally
        {
            // Runs on early returns and after each catch, so every outcome leaves a log line.
            Log("demo=" + Onay + " | karar=" + KararAlindi + " | yillik=" + YillikLisansVar + " | " + Mesaj);
        }
    }
}
