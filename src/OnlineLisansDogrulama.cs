/*
 * Checks licence server replies in two forms. KararDogrula accepts only a signed block decision
 * (suspended, revoked or denied). Dogrula accepts only a signed active licence and returns a
 * reason text when it fails. Both parse the outer JSON, verify the RSA signature over the base64
 * payload with OnlineLisansImza.Dogrula, and decode that payload. Both then require the signed
 * customer record number, product code, device code and SHA-256 of the device token to match this
 * installation. Live replies must also echo the request nonce and agree with the local clock,
 * while stored replies skip the nonce.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace QUARITRO;
static class OnlineLisansDogrulama
{
    /// <summary>
    /// Returns true, with the decision status and server time, only for a signed block reply bound
    /// to this customer, device and token. A null nonce marks a stored reply and skips the
    /// freshness check. Any non-null nonce must be non-empty, equal the signed nonce, and lie
    /// within 300 seconds of server_time.
    /// </summary>
    internal static bool KararDogrula(string yanit, string token, string nonce,
        out string durum, out long zaman)
    {
        // Outputs are set before the try block, so every false return leaves them empty and zero.
        durum = "";
        zaman = 0;
        try
        {
            using JsonDocument root = JsonDocument.Parse(yanit);
            JsonElement el = root.RootElement;
            string payload = el.GetProperty("payload").GetString()!;
            // The signature is checked before the payload is decoded, so no payload field is read
            // from an unsigned reply.
            if (!OnlineLisansImza.Dogrula(payload, el.GetProperty("signature").GetString()!))
                return false;
            using JsonDocument belge = JsonDocument.Parse(
                Convert.FromBase64String(payload));
            JsonElement d = belge.RootElement;
            string kayitNo = MusteriKimligi.KayitNo();
            // A missing customer_request_id fails through TryGetProperty instead of throwing, and
            // an empty local record number never matches.
            if (string.IsNullOrEmpty(kayitNo)
                || !d.TryGetProperty("customer_request_id", out JsonElement mid)
                || mid.GetString() != kayitNo)
                return false;
            string stat = d.GetProperty("status").GetString()!;
            long zam = d.GetProperty("server_time").GetInt64();
            // The payload carries a lowercase hex SHA-256 of the token rather than the token
            // itself, so the 32-byte digest becomes 64 lowercase characters before the comparison.
            string hash = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
            // Only block decisions pass here; an active licence reply is rejected and is handled
            // by Dogrula instead.
            if (stat != "suspended" && stat != "revoked" && stat != "denied")
                return false;
            // The unsigned outer status must equal the signed one, so the outer field cannot name
            // a different decision from the payload.
            if (el.GetProperty("status").GetString() != stat
                || d.GetProperty("version").GetInt32() != 1
                || d.GetProperty("product").GetString() != "BO-000001"
                || d.GetProperty("device").GetString() != Lisans.Cihaz()
                || d.GetProperty("credential_hash").GetString() != hash
                || d.GetProperty("license_id").GetInt64() <= 0
                || zam <= 0)
                return false;
            if (nonce != null)
            {
                // For example, with server_time 1000, a local clock of 1301 is 301 seconds off and
                // fails, while 1300 passes.
                if (nonce.Length == 0
                    || d.GetProperty("nonce").GetString() != nonce
                    || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - zam) > 300)
                    return false;
            }
            durum = stat;
            zaman = zam;
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Validates an active licence reply and, on failure, puts a user-facing reason in hata. When
    /// cevrimdisi is true the reply is a stored one read offline: the nonce and clock-agreement
    /// checks are skipped, but offline time must remain.
    /// </summary>
    internal static bool Dogrula(string yanit, string token, string beklenenNonce,
        bool cevrimdisi, out string hata)
    {
        hata = "";
        try
        {
            using JsonDocument root = JsonDocument.Parse(yanit);
            JsonElement el = root.RootElement;
            // The outer status is unsigned; the signed payload status is checked separately
            // further down.
            if (el.GetProperty("status").GetString() != "active")
            {
                hata = "Lisans aktif degil.";
                return false;
            }
            string payload = el.GetProperty("payload").GetString()!;
            string signature = el.GetProperty("signature").GetString()!;
            if (!OnlineLisansImza.Dogrula(payload, signature))
            {
                hata = "RSA imzasi gecersiz.";
                return false;
            }
            using JsonDocument belge = JsonDocument.Parse(
                Convert.FromBase64String(payload));
            JsonElement d = belge.RootElement;
            string kayitNo = MusteriKimligi.KayitNo();
            if (string.IsNullOrEmpty(kayitNo)
                || !d.TryGetProperty("customer_request_id", out JsonElement mid)
                || mid.GetString() != kayitNo)
            {
                hata = "Musteri kaydi uyusmuyor.";
                return false;
            }
            if (d.GetProperty("version").GetInt32() != 1
                || d.GetProperty("status").GetString() != "active")
            {
                hata = "Lisans formati gecersiz.";
                return false;
            }
            string urun = d.GetProperty("product").GetString()!;
            if (urun != "BO-000001")
            {
                hata = "Urun kodu uyusmuyor.";
                return false;
            }
            string cihaz = d.GetProperty("device").GetString()!;
            if (cihaz != Lisans.Cihaz())
            {
                hata = "Cihaz kodu uyusmuyor.";
                return false;
            }
            string hash = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
            if (d.GetProperty("credential_hash").GetString() != hash)
            {
                hata = "Cihaz anahtari uyusmuyor.";
                return false;
            }
            if (!cevrimdisi)
            {
                // Online replies must carry the nonce sent with this request, so an earlier reply
                // cannot be reused for a new online check.
                if (string.IsNullOrEmpty(beklenenNonce)
                    || d.GetProperty("nonce").GetString() != beklenenNonce)
                {
                    hata = "Istek dogrulamasi basarisiz.";
                    return false;
                }
            }
            long baslangic = d.GetProperty("starts").GetInt64();
            long bitis = d.GetProperty("ends").GetInt64();
            long zaman = d.GetProperty("server_time").GetInt64();
            long limit = d.GetProperty("offline_until").GetInt64();
            long yerel = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int kontrol = d.GetProperty("check_minutes").GetInt32();
            int offline = d.GetProperty("offline_days").GetInt32();
            string tur = d.GetProperty("license_type").GetString()!;
            // offline_days is capped by licence type: online 7, hybrid 30, offline unlimited. Any
            // other type gives -1, which fails the next check.
            int maksimum = tur == "online" ? 7
                : tur == "hybrid" ? 30
                : tur == "offline" ? int.MaxValue : -1;
            // The signed window must satisfy starts <= server_time < ends and server_time <=
            // offline_until <= ends, and check_minutes must be 1 to 1440. The offline span may not
            // exceed offline_days. For example, server_time 0 with offline_days 7 allows
            // offline_until up to 604800. Offline-type licences must run offline until the end
            // date.
            if (maksimum < 0 || kontrol < 1 || kontrol > 1440 || offline < 0
                || offline > maksimum
                || d.GetProperty("license_id").GetInt64() <= 0 || baslangic > zaman
                || zaman >= bitis || limit < zaman || limit > bitis
                || limit - zaman > (long)offline * 86400
                || (tur == "offline" && limit != bitis))
            {
                hata = "Lisans bilgileri gecersiz.";
                return false;
            }
            // This applies offline too: a local clock more than 300 seconds behind the signed
            // server time is rejected as set back.
            if (yerel < zaman - 300)
            {
                hata = "Bilgisayar saati hatali.";
                return false;
            }
            // Online, the two clocks must agree within 300 seconds in either direction.
            if (!cevrimdisi && Math.Abs(yerel - zaman) > 300)
            {
                hata = "Sunucu ve bilgisayar saati uyusmuyor.";
                return false;
            }
            if (yerel >= bitis)
            {
                hata = "Lisans suresi dolmus.";
                return false;
            }
            // A licence with offline_days 0 never runs offline. Otherwise offline use stops at
            // offline_until; for example, a limit of 1000 already rejects local time 1000.
            if (cevrimdisi && (offline == 0 || yerel >= limit))
            {
                hata = "Cevrimdisi kullanim suresi dolmus.";
                return false;
            }
            return true;
        }
        catch (Exception)
        {
            // A missing property, a wrong JSON value type, or bad base64 all end up here.
            hata = "Lisans verisi okunamadi.";
            return false;
        }
    }
}
