using System.Reflection;
using Microsoft.Win32;
using QUARITRO;
namespace QUARITRO.Tests;

[Collection("ui")]
public class ProgramTests
{
    [Fact]
    public void AcilisIlkKurulumMusteriFormunaUlasir()
    {
        var main = typeof(Form1).Assembly.GetType("QUARITRO.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var seen = Ui.Run(() => main.Invoke(null, null), d => Ui.Answer(d, DialogResult.Cancel));
        Assert.StartsWith("GALNETEC - İlk Kurulum", seen[0]);
        Assert.Contains("Müşteri bilgileri", seen[0]);
        Assert.Single(seen);
    }
}

[Collection("ui")]
public class AcilisSunucuTests
{
    static readonly MethodInfo Main = typeof(Form1).Assembly.GetType("QUARITRO.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void IlkAcilisMusteriFormuSunucuRetDongusuDenemeVeMerkeziBolge()
    {
        Veri.Sifirla(false);
        int musteriFormu = 0;
        var uzatma = new List<string>();
        var seen = Ui.Run(() => Main.Invoke(null, null), d =>
        {
            if (Ui.All(d).Any(c => c is Button && c.Text == "Kaydet ve Devam Et"))
            {
                musteriFormu++;
                // First a bad e-mail (the form's own check), then a phone the server rejects, then
                // the correction.
                if (musteriFormu == 1) { Ui.Doldur(d, "Örnek Ltd", "Ali Veli", "0212 555 00 00", "ali@"); Ui.Doldur(d, "Örnek Ltd", "Ali Veli", "12 34", "ali@ornek.com"); }
                else Ui.Doldur(d, "Örnek Ltd", "Ali Veli", "0212 555 00 00", "ali@ornek.com");
            }
            else if (Ui.All(d).Any(c => c is Button && c.Text == "Kaydet ve devam et"))
            {
                // A coefficient typed as zero is not stored as zero.
                Ui.Find<NumericUpDown>(d).Text = "0";
                Ui.Click(d, "Kaydet ve devam et");
            }
            else if (d is Form1)
            {
                // The renewal packages (billing stand-in): a purchase request stays unpaid.
                uzatma.AddRange(Ui.Run(() => LisansIslemleri.UzatmaDugmesiOlustur(d).PerformClick(), p => Ui.Bekle(p, "yükleniyor", () =>
                {
                    Ui.Find<ListBox>(p).SelectedIndex = 0;
                    Ui.Click(p, "Satın alma talebi gönder");
                    Ui.Bekle(p, "gönderiliyor", () => { uzatma.Add(Ui.Text(p)); p.Close(); });
                })));
                d.Close();
            }
            else Ui.Answer(d, DialogResult.Cancel);
        });
        Assert.Equal(2, musteriFormu);
        Assert.Contains(seen, s => s.Contains("(Telefon alanı)"));
        // Then the central first setup and the main window with the trial's days left.
        Assert.Contains(seen, s => s.Contains("Bölge: MERKEZ BÖLGE  Lisans: 15 gün kaldı"));
        Assert.True(Convert.ToDouble(Veri.Calistir("SELECT K1 FROM Bolge WHERE Ad='MERKEZ BÖLGE'")) > 0);
        Assert.Contains(uzatma, s => s.Contains("Talebiniz gönderildi. Yönetici onayı bekleniyor"));
        var kayit = File.ReadAllText(Veri.SunucuDurumu);
        Assert.Contains("\"paid\": false", kayit);
        Assert.Contains("\"phone\": \"0212 555 00 00\"", kayit);
        Assert.Contains(QUARITRO.Lisans.Cihaz(), kayit);
    }
}

[Collection("ui")]
public class IlkKurulumTests
{
    [Fact]
    public void MerkeziAyarAlinamazsaYerelBolgeKurulur()
    {
        Veri.Sifirla(false);
        File.Delete(Veri.MusteriKaydi);
        bool sonuc = false;
        var seen = Ui.Run(() => sonuc = IlkKurulum.Tamamla(), d =>
        {
            if (d.Text != "GALNETEC - İlk Kurulum Ayarları") { Ui.Answer(d, DialogResult.No); return; }
            Ui.Click(d, "KAYDET VE BAŞLA");
            Ui.Find<TextBox>(d).Text = "ALANYA 2026";
            Ui.Find<NumericUpDown>(d).Value = 1.2M;
            Ui.Click(d, "KAYDET VE BAŞLA");
        });
        Assert.True(sonuc);
        Assert.Contains(seen, s => s.Contains("Merkezi ayarlar alınamadı."));
        Assert.Contains(seen, s => s.Contains("Bölge adı zorunludur."));
        Assert.Equal("ALANYA 2026", Veri.Calistir("SELECT Bolge FROM Ayar WHERE Id=1"));
        Assert.Equal(1.2, Veri.Calistir("SELECT K1 FROM Bolge WHERE Ad='ALANYA 2026'"));
    }
}

[Collection("ui")]
public class UrunKontrolTests
{
    [Fact]
    public async Task UrunDurumuSunucudanOkunurKapaliysaMesajiyla()
    {
        string yol = Veri.SunucuDurumu;
        var durum = File.Exists(yol) ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(yol)).AsObject() : new();
        Assert.True(await UrunKontrol.Kontrol());
        durum["product"] = new System.Text.Json.Nodes.JsonObject { ["enabled"] = false, ["message"] = "Ürün bakımda." };
        File.WriteAllText(yol, durum.ToJsonString());
        try
        {
            Assert.False(await UrunKontrol.Kontrol());
            Assert.True(UrunKontrol.AcikcaKapali);
            Assert.Equal("Ürün bakımda.", UrunKontrol.Mesaj);
        }
        finally { durum["product"]["enabled"] = true; File.WriteAllText(yol, durum.ToJsonString()); }
    }
}

[Collection("ui")]
public class DenemeSuresiTests
{
    // Moves this device's first registration on the customer stand-in to the given days ago and
    // asks it again.
    static (bool ok, int days, string message) Sor(double gunOnce)
    {
        var durum = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Veri.SunucuDurumu));
        durum["customers"][Lisans.Cihaz()]["first_seen"] = DateTimeOffset.UtcNow.AddDays(-gunOnce).ToUnixTimeSeconds();
        File.WriteAllText(Veri.SunucuDurumu, durum.ToJsonString());
        DemoSunucu.Guncelle().GetAwaiter().GetResult();
        return Lisans.Kontrol();
    }

    [Fact]
    public void DenemeGunleriIlkKayittanSayilirVeSuresiDolar()
    {
        Ui.Run(() => MusteriIlkKurulum.Tamamla(), d => Ui.Doldur(d, "Örnek Ltd", "Ali Veli", "0212 555 00 00", "ali@ornek.com"));
        DemoSunucu.Guncelle().GetAwaiter().GetResult();
        try
        {
            var (ok, gun, _) = Sor(0);
            Assert.Equal((true, 15), (ok, gun));
            (ok, gun, _) = Sor(10.01);
            Assert.Equal((true, 5), (ok, gun));
            // The earlier start stays on this machine even when the server's moves later.
            Assert.Equal(5, Sor(0).days);
            var (dolmus, _, mesaj) = Sor(16);
            Assert.Equal((false, "15 günlük demo süresi doldu."), (dolmus, mesaj));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\GALNETEC\IMO_V3\Trial", false);
            Sor(0);
        }
    }
}
