/*
 * Runs the licence check and keeps its outcome in static properties that other code reads.
 * KontrolEtAsync queries the server and, when needed, follows up with an enrolment request. It
 * stores either a signed block decision or a signed active licence. If the server cannot be
 * reached or answers unexpectedly, it falls back to OfflineKontrol, which re-validates the stored
 * licence against the clock record. Most rejections go through Reddet, which clears the state and
 * deletes the stored licence.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QUARITRO;

static class OnlineLisansYonetici
{
    /// <summary>
    /// A SemaphoreSlim is used instead of lock because the check awaits network calls while holding
    /// it, and only one check may run at a time.
    /// </summary>
    private static readonly SemaphoreSlim Kilit = new(1, 1);
    internal static bool Aktif { get; private set; } = false;
    internal static bool Cevrimdisi { get; private set; } = false;
    internal static string LisansTuru { get; private set; } = "";
    internal static string LisansSahibi { get; private set; } = "";
    internal static string Mesaj { get; private set; } = "";
    internal static string DogrulamaNo { get; private set; } = "";
    internal static int KontrolDakika { get; private set; } = 60;
    internal static long Bitis { get; private set; } = 0;
    internal static long OfflineBitis { get; private set; } = 0;
    /// <summary>
    /// Copies display fields from a reply that has already passed Dogrula. It performs no checks
    /// and throws on a missing property, so it must run after validation.
    /// </summary>
    static void BilgileriOku(string yanit)
    {
        using JsonDocument belge =
            JsonDocument.Parse(yanit);
        using JsonDocument d = JsonDocument.Parse(
            Convert.FromBase64String(
                belge.RootElement.GetProperty("payload").GetString()!));
        JsonElement el = d.RootElement;
        LisansTuru = el.GetProperty("license_type").GetString() ?? "";
        LisansSahibi = el.GetProperty("owner").GetString() ?? "";
        KontrolDakika = el.GetProperty("check_minutes").GetInt32();
        Bitis = el.GetProperty("ends").GetInt64();
        OfflineBitis = el.GetProperty("offline_until").GetInt64();
    }
    /// <summary>
    /// Maps the unsigned reason code of a rejection to a user message and appends the raw code in
    /// brackets. For example, no_active_license gives its text followed by (no_active_license). A
    /// missing or unknown code gets the general message with no brackets.
    /// </summary>
    static string RetNedeni(string yanit)
    {
        string kod = "";
        try
        {
            using JsonDocument belge = JsonDocument.Parse(yanit);
            if (belge.RootElement.TryGetProperty("reason", out JsonElement el)
                && el.ValueKind == JsonValueKind.String)
                kod = el.GetString() ?? "";
        }
        catch (JsonException) { }
        string aciklama = kod switch
        {
            "customer_not_approved" => "Müşteri kaydınız lisans merkezinde henüz onaylanmamış. Yöneticinizden müşteri talebini onaylamasını isteyin.",
            "no_active_license" => "Bu bilgisayar için lisans merkezinde aktif bir lisans bulunamadı.",
            "not_enrolled" or "device_not_approved" => "Bu bilgisayarın lisans yetkisi onaylanmamış. Cihaz Yetkilendirme İsteği gönderin.",
            "token_mismatch" or "license_customer_mismatch" => "Bu bilgisayarın lisans kaydı başka bir müşteriye veya cihaza bağlı. Yöneticinizle görüşün.",
            "offline_code_required" or "offline_code_mismatch" => "Bu lisans Offline türde; geçerli Offline lisans kodu gerekli.",
            "offline_code_not_expected" => "Bu bilgisayarda kayıtlı Offline kod, merkezdeki lisans türüyle uyuşmuyor.",
            "customer_id_invalid" => "Müşteri kaydı bulunamadı. Programı yeniden başlatın.",
            _ => "Sunucu lisans yetkisini reddetti."
        };
        return aciklama + (kod.Length > 0 ? " (" + kod + ")" : "");
    }
    /// <summary>
    /// Always returns false, so callers can write return Reddet(...). Because the stored licence is
    /// deleted, later offline checks fail until an online check succeeds.
    /// </summary>
    static bool Reddet(string mesaj)
    {
        Aktif = false;
        Cevrimdisi = false;
        LisansSahibi = "";
        LisansTuru = "";
        Bitis = 0;
        OfflineBitis = 0;
        Mesaj = mesaj;
        OnlineLisansDepo.LisansSil();
        return false;
    }
    /// <summary>
    /// Order matters: a stored server block comes first, then the clock record, and only then the
    /// stored licence, checked offline with no nonce. A failure at any step deletes the stored
    /// licence through Reddet.
    /// </summary>
    static bool OfflineKontrol(string token)
    {
        if (OnlineLisansDepo.KararOku() != null)
            return Reddet(
                "Sunucu engeli var. Online dogrulama gerekli.");
        if (!OnlineLisansSaat.KontrolEt(out string surelihataHata))
            return Reddet(surelihataHata);
        string kayitli = OnlineLisansDepo.LisansOku();
        if (string.IsNullOrWhiteSpace(kayitli))
            return Reddet("Kayitli online lisans bulunamadi.");
        if (!OnlineLisansDogrulama.Dogrula(kayitli, token, null, true, out string hata))
            return Reddet(hata);
        BilgileriOku(kayitli);
        Aktif = true;
        Cevrimdisi = true;
        Mesaj = "Cevrimdisi lisans aktif.";
        return true;
    }

    internal static async Task<bool> KontrolEtAsync(
        bool kayitIstegi = false, bool anahtarYenile = true)
    {
        await Kilit.WaitAsync();
        try
        {
            // State is cleared up front so a failed check never reports an earlier success.
            Aktif = false;
            Cevrimdisi = false;
            DogrulamaNo = "";
            string token = OnlineLisansDepo.AnahtarGetir();
            int kod = 0;
            string cevap = "", nonce = "";
            try
            {
                (kod, cevap, nonce) = await OnlineLisans.SorgulaAsync(
                    kayitIstegi ? "enroll" : "check", token);
            }
            catch (HttpRequestException) { return OfflineKontrol(token); }
            catch (TaskCanceledException) { return OfflineKontrol(token); }
            // A plain check answered with enrollment_required is repeated as an enrol request with
            // the same token.
            if (!kayitIstegi && kod == 200)
            {
                using JsonDocument durumBelgesi =
                    JsonDocument.Parse(cevap);
                if (durumBelgesi.RootElement.TryGetProperty(
                    "status", out JsonElement cevapDurumu)
                    && cevapDurumu.GetString() == "enrollment_required")
                    (kod, cevap, nonce) = await OnlineLisans.SorgulaAsync(
                        "enroll", token);
            }
            // During enrolment with renewal allowed, a 403 that is not a valid signed block
            // triggers one retry with a newly generated device token. The retry happens only if
            // the reply is a bare denied status with neither signature nor payload.
            if (kayitIstegi && anahtarYenile && kod == 403
                && !OnlineLisansDogrulama.KararDogrula(
                    cevap, token, nonce, out _, out _))
            {
                using (JsonDocument durumBelgesi = JsonDocument.Parse(cevap))
                {
                    if (durumBelgesi.RootElement.TryGetProperty(
                        "status", out JsonElement cevapDurumu)
                        && cevapDurumu.GetString() == "denied"
                        && !durumBelgesi.RootElement.TryGetProperty(
                            "signature", out _)
                        && !durumBelgesi.RootElement.TryGetProperty(
                            "payload", out _))
                    {
                        token = OnlineLisansDepo.AnahtarYenile();
                        (kod, cevap, nonce) = await OnlineLisans.SorgulaAsync(
                            "enroll", token);
                    }
                }
            }
            // A valid signed block is stored, so later offline checks refuse to start. An unsigned
            // 401 or 403 only shows the server's reason. Both paths delete the stored licence.
            if (kod == 401 || kod == 403)
            {
                if (OnlineLisansDogrulama.KararDogrula(
                    cevap, token, nonce, out string karar, out _))
                {
                    OnlineLisansDepo.KararKaydet(cevap);
                    return Reddet("Sunucu karari: " + karar);
                }
                return Reddet(RetNedeni(cevap));
            }
            // Any other status code, or a body that is not JSON, is treated like an unreachable
            // server.
            if (kod != 200) return OfflineKontrol(token);
            JsonDocument belge;
            try { belge = JsonDocument.Parse(cevap); }
            catch (JsonException) { return OfflineKontrol(token); }
            using (belge)
            {
                JsonElement el = belge.RootElement;
                string durum = el.GetProperty("status").GetString()!;
                // The verification code for the administrator stays in DogrulamaNo after this
                // rejection, since Reddet does not reset it.
                if (durum == "pending")
                {
                    DogrulamaNo = el.GetProperty("verification").GetString()
                        ?? "";
                    return Reddet("Yonetici onayi bekleniyor.");
                }
                if (durum != "active")
                    return Reddet("Lisans aktif degil.");
                if (!OnlineLisansDogrulama.Dogrula(cevap, token, nonce, false, out string hata))
                    return Reddet(hata);
                using JsonDocument d = JsonDocument.Parse(
                    Convert.FromBase64String(
                        el.GetProperty("payload").GetString()!));
                long zaman = d.RootElement.GetProperty("server_time").GetInt64();
                // The clock record is written before the licence is stored. If this throws, the
                // outer catch falls back offline without storing the new reply.
                OnlineLisansSaat.SunucuSaatiniKaydet(zaman);
                OnlineLisansDepo.LisansKaydet(cevap);
                BilgileriOku(cevap);
                // A successful active reply lifts any earlier stored block.
                OnlineLisansDepo.KararSil();
                Aktif = true;
                Cevrimdisi = false;
                Mesaj = "Online lisans aktif.";
                return true;
            }
        }
        catch (Exception)
        {
            // Any other exception, such as a missing property in a reply, still tries the stored
            // licence. If that also throws, the result is false and this message remains.
            Aktif = false;
            Cevrimdisi = false;
            Mesaj = "Lisans kontrolu tamamlanamadi.";
            try
            {
                return OfflineKontrol(
                    OnlineLisansDepo.AnahtarGetir());
            }
            catch { return false; }
        }
        finally { Kilit.Release(); }
    }
}
