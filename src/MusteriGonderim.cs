/*
 * Sends a locally stored customer record, protected with Windows DPAPI, to a web service on a
 * background task. Once the service answers with status received, it rewrites the file with a sent
 * flag. Each pass decrypts the file, checks its device field and builds the JSON payload, adding
 * the trial start and mode from the registry when they match this device. It then posts the
 * payload and acts on the reply. Baslat starts the loop at most once per instance, and Dispose
 * cancels any pending request or delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace QUARITRO;

// Müşteri bilgisi programın web lisans servisine iletilir; servis teslimi onaylayınca
// kayıt "sent" olarak işaretlenir. Kayıt bu cihazla şifrelenmiş olarak saklanır.
// Ağ veya servis hatasında bir dakika sonra yeniden denenir; HTTP 429'da bir saat
// beklenir, HTTP 400 ve 409'da vazgeçilir. Dispose çağrısı arka plan işini durdurur.
internal sealed class MusteriGonderim : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private Task? worker;
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Per-user path under local application data. If no file exists there, the loop ends at once.
    /// </summary>
    private static readonly string file = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GALNETEC", "IMO_V3", "Musteri", "kayit.dat");

    internal void Baslat()
    {
        if (worker != null) return;
        worker = Task.Run(() => Run(stop.Token));
    }

    private static async Task Run(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!File.Exists(file)) break; // gönderilecek kayıt yok
                // With CurrentUser scope, only the same Windows user can decrypt the file. A
                // failure throws and is retried a minute later like any other error.
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
                using JsonDocument doc = JsonDocument.Parse(raw);
                JsonElement record = doc.RootElement;
                if (record.GetProperty("device").GetString() != Lisans.Cihaz()) break; // başka cihazın kaydı
                if (NetworkInterface.GetIsNetworkAvailable()) // çevrimdışıysa daha sonra dene
                {
                    Dictionary<string, object?> payload = new();
                    // A missing key makes GetProperty throw, which ends this pass and retries
                    // after a minute.
                    foreach (string key in new[] { "request_id", "product", "device", "company", "contact", "phone", "email", "location" })
                        payload[key] = record.GetProperty(key).GetString();
                    using RegistryKey? trial = Registry.CurrentUser.OpenSubKey(@"Software\GALNETEC\IMO_V3\Trial");
                    // The trial start is sent only when the registry device matches and Start
                    // parses to a tick count within DateTime's range. The ticks are read as UTC,
                    // so 621355968000000000 gives a demo_start of 0.
                    if (trial != null && trial.GetValue("Device") as string == Lisans.Cihaz()
                        && long.TryParse(trial.GetValue("Start") as string, out long start) && start > 0 && start <= DateTime.MaxValue.Ticks)
                    {
                        payload["demo_start"] = new DateTimeOffset(new DateTime(start, DateTimeKind.Utc)).ToUnixTimeSeconds();
                        // mode is sent only together with demo_start.
                        payload["mode"] = Lisans.Merkezi || !string.IsNullOrEmpty(Lisans.ManuelKod()) ? "licensed" : "demo";
                    }
                    using StringContent content = new(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    using HttpResponseMessage response = await http.PostAsync(Sunucu.Adres("https://lisans.example/musteri_api.php"), content, ct);
                    if (response.IsSuccessStatusCode)
                    {
                        using JsonDocument reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                        // A success body counts as delivered only when its status is "received". A
                        // missing status throws, and any other value falls through to the
                        // one-minute wait.
                        if (reply.RootElement.GetProperty("status").GetString() == "received")
                        {
                            JsonObject updated = JsonNode.Parse(raw)!.AsObject();
                            updated["sent"] = true;
                            // Writing to a uniquely named temporary file and then moving it over
                            // the record means an interrupted write leaves the old record in
                            // place. finally removes the temporary file if Move did not run.
                            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                            try
                            {
                                File.WriteAllBytes(temp, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(updated), null, DataProtectionScope.CurrentUser));
                                File.Move(temp, file, overwrite: true);
                                break;
                            }
                            finally { if (File.Exists(temp)) File.Delete(temp); }
                        }
                    }
                    // 400 veya 409: kayıt kabul edilmiyor, yeniden denenmez.
                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict
                        || response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        break;
                    // 429: bir saat sonra yeniden denenir.
                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        // continue skips the one-minute wait below. Cancelling during this hour is
                        // caught by the filtered OperationCanceledException handler.
                        await Task.Delay(TimeSpan.FromHours(1), ct);
                        continue;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception) { }
            // Reached after an offline check, an unhandled HTTP status, an unconfirmed delivery or
            // a swallowed error.
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        // With no worker, the token source is disposed at once. Otherwise disposal is chained to
        // run after the loop task ends.
        if (worker == null) { stop.Dispose(); return; }
        worker.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
    }
}
