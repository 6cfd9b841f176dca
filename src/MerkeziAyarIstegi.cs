/*
 * Polls a central web endpoint on a 45-second Windows Forms timer and, when the endpoint reports a
 * pending request, posts whole local SQLite tables back under that request's id. Baslat ties the
 * timer to its owner form and runs one poll straight away. Each poll skips demo mode and invalid
 * licences, then RespondAsync sends a pull_poll POST and, only if an id comes back, a pull_reply
 * POST carrying the ReadSettings output. Every status line goes through Kaydet, whose last-status
 * field is shared by all polls.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace QUARITRO;

// Merkezi ayar talebi: web panelinde bekleyen ayar isteği düzenli aralıklarla sorgulanır;
// istek varsa yerel ayar tabloları okunur ve panele gönderilir.
internal static class MerkeziAyarIstegi
{
    /// <summary>
    /// Shared by every poll. Redirects are not followed, and a request running past 12 seconds
    /// throws, which the poll's catch logs as an error.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };
    private static readonly string Endpoint = Sunucu.Adres("https://lisans.example/windows_settings_api.php");
    /// <summary>
    /// Each name becomes a key of the settings payload, in this order. A table missing from the
    /// database makes its SELECT throw, so no reply is sent for that request.
    /// </summary>
    private static readonly string[] Tables =
    {
        "Ayar", "Sinif", "Grup", "Bolge", "Hizmet", "Oran", "Yineleme", "Maliyet"
    };
    /// <summary>
    /// Holds the last status passed to Kaydet across all polls.
    /// </summary>
    private static string sonDurum = "";

    // Aynı ardışık durumun günlük dosyasını doldurmaması için sadece değişince
    // kaydedilir.
    private static void Kaydet(string durum)
    {
        if (durum == sonDurum) return;
        sonDurum = durum;
        DemoSunucu.Log("Merkezi ayar isteği: " + durum);
    }

    internal static void Baslat(Form owner)
    {
        System.Windows.Forms.Timer timer = new() { Interval = 45000 };
        // The timer does not await the async void handler. A tick that arrives while an earlier
        // poll is still waiting on the network therefore sees running set and returns at once.
        bool running = false;
        async void Poll(object? _, EventArgs __)
        {
            if (running || owner.IsDisposed) return;
            running = true;
            try
            {
                if (Lisans.DemoModu)
                {
                    Kaydet("demo modunda, istek sorgulanmıyor");
                    return;
                }
                if (!Lisans.Kontrol().Item1)
                {
                    Kaydet("geçerli lisans yok, istek sorgulanmıyor");
                    return;
                }
                await RespondAsync();
            }
            catch (Exception ex)
            {
                // Timeouts, HTTP exceptions, JSON and database errors all end here as one status
                // line, and the timer keeps ticking.
                Kaydet("hata: " + ex.GetType().Name + " - " + ex.Message);
            }
            finally
            {
                // Cleared in finally, so an early return or an exception never blocks later ticks.
                running = false;
            }
        }
        timer.Tick += Poll;
        owner.FormClosed += (_, _) => timer.Dispose();
        timer.Start();
        // The first poll runs at once instead of after 45 seconds. Baslat returns when that poll
        // reaches its first await.
        Poll(null, EventArgs.Empty);
    }

    private static async Task RespondAsync()
    {
        string token = OnlineLisansDepo.AnahtarGetir();
        string device = Lisans.Cihaz();

        // Bekleyen istek var mı? (yoksa ardından yükleme yapılmaz = trafik artmaz)
        using (HttpResponseMessage poll = await SendAsync(new
        {
            action = "pull_poll",
            product = "BO-000001",
            token,
            device
        }))
        {
            // A rejected poll logs the status code and the body, and sends nothing.
            if (!poll.IsSuccessStatusCode)
            {
                Kaydet($"sorgu reddedildi (HTTP {(int)poll.StatusCode}) {await poll.Content.ReadAsStringAsync()}");
                return;
            }
            string body = await poll.Content.ReadAsStringAsync();
            using JsonDocument response = JsonDocument.Parse(body);
            // Only a string "request" property counts as pending. A missing, null or numeric value
            // means there is nothing to answer, so no settings are read or sent.
            if (!response.RootElement.TryGetProperty("request", out JsonElement request)
                || request.ValueKind != JsonValueKind.String)
            {
                Kaydet("bekleyen istek yok (bağlantı çalışıyor)");
                return;
            }
            string id = request.GetString()!;

            var settings = ReadSettings();
            using HttpResponseMessage reply = await SendAsync(new
            {
                action = "pull_reply",
                product = "BO-000001",
                token,
                device,
                id,
                settings
            });
            if (!reply.IsSuccessStatusCode)
            {
                Kaydet($"ayarlar gönderilemedi (HTTP {(int)reply.StatusCode}) {await reply.Content.ReadAsStringAsync()}");
            }
            else
            {
                Kaydet("ayarlar merkeze gönderildi (istek " + id + ")");
            }
        }
    }

    /// <summary>
    /// Anonymous-object property names are serialized as written, so action, product, token,
    /// device, id and settings become the JSON keys.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(object data)
    {
        using StringContent content = new(
            JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
        return await Client.PostAsync(Endpoint, content);
    }

    private static Dictionary<string, List<Dictionary<string, object?>>> ReadSettings()
    {
        Dictionary<string, List<Dictionary<string, object?>>> result = new();
        using SqliteConnection connection = Veritabani.BaglantiAc();
        using SqliteTransaction transaction = connection.BeginTransaction();
        foreach (string table in Tables)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // Table names come only from the fixed Tables array and are double-quoted as SQLite
            // identifiers.
            command.CommandText = $"SELECT * FROM \"{table}\"";
            using SqliteDataReader reader = command.ExecuteReader();
            List<Dictionary<string, object?>> rows = new();
            while (reader.Read())
            {
                Dictionary<string, object?> row = new();
                for (int index = 0; index < reader.FieldCount; index++)
                {
                    // Maps each column name to its value, turning DBNull into null so it
                    // serializes as JSON null. A repeated column name in one result would make Add
                    // throw.
                    row.Add(reader.GetName(index), reader.IsDBNull(index) ? null : reader.GetValue(index));
                }
                rows.Add(row);
            }
            result.Add(table, rows);
        }
        transaction.Commit();
        return result;
    }
}
