using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using QUARITRO;
namespace QUARITRO.Tests;

[Collection("ui")]
public class Form1Tests
{
    public Form1Tests()
    {
        Veri.Sifirla();
        File.Delete(Path.Combine(Veritabani.Klasor, "yetkili.dat"));
    }

    static void Tus(Form f, Keys k) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, [new KeyEventArgs(k)]);

    static void Menu(Form f, string title) => Ui.Find<Button>(f, b => b.Text.EndsWith(title)).PerformClick();

    // Answers the password dialog with the given fields and submits it; messages are closed.
    static Action<Form> Sifre(params string[] values) => d =>
    {
        if (!d.Text.StartsWith("Yetkili")) { Ui.Answer(d, DialogResult.Yes); return; }
        var boxes = Ui.All(d).OfType<TextBox>().ToList();
        for (int i = 0; i < boxes.Count; i++) boxes[i].Text = values[Math.Min(i, values.Length - 1)];
        Ui.Find<Button>(d, b => b.Text is "Giriş yap" or "Şifre oluştur" or "Şifreyi değiştir").PerformClick();
        if (d.DialogResult == DialogResult.None) Ui.Answer(d, DialogResult.Cancel);
    };

    // Runs steps against a shown main window and closes it afterwards.
    static List<string> Pencere(Action<Form1> steps, Action<Form> answer) => Ui.Run(() =>
    {
        using var f = new Form1();
        f.Show(); Application.DoEvents();
        steps(f);
        typeof(Form1).GetField("pendingNavigation", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, null);
    }, d => { if (d is not Form1) answer(d); });

    [Fact]
    public void ProjeHesaplamaSonucVeGecersizAlanMesaji()
    {
        string tutar = null;
        var seen = Pencere(f =>
        {
            Menu(f, "Proje Hesaplama");
            var alan = Ui.Find<TextBox>(f);
            alan.Text = "abc";
            Ui.Click(f, "HESAPLA");
            alan.Text = "200";
            Ui.Click(f, "HESAPLA");
            tutar = Ui.Find<Label>(f, l => l.Text.EndsWith(" TL")).Text;
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.Contains(seen, s => s.Contains("Geçerli bir yapı alanı giriniz."));
        Assert.Equal(Hesaplama.Hesapla(200, 1, 2, "1A", false).matrah.ToString("N2") + " TL", tutar);
    }

    [Fact]
    public void YetkiliSifreOlusturGirisYanlisSifreCikisVeDegistir()
    {
        bool Yetkili(Form1 f) => (bool)typeof(Form1).GetField("yetkili", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        var seen = new List<string>();
        Pencere(f =>
        {
            Action<Form> answer = Sifre("1234");
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), d => answer(d)));
            Assert.True(Yetkili(f), string.Join("|", seen));
            Tus(f, Keys.F11);
            Assert.False(Yetkili(f));
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("yanlis")));
            Assert.False(Yetkili(f));
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
            Assert.True(Yetkili(f));
            Tus(f, Keys.F8);
            seen.AddRange(Ui.Run(() => Ui.Click(f, "YETKİLİ ŞİFRESİNİ DEĞİŞTİR"), Sifre("1234", "abcd")));
            Tus(f, Keys.F11);
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("abcd")));
            Assert.True(Yetkili(f));
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.Contains(seen, s => s.Contains("Şifre yanlış."));
        Assert.Contains(seen, s => s.Contains("Şifre değiştirildi."));
    }

    [Fact]
    public void SifreKurtarmaImzasizKodlaReddedilir()
    {
        var seen = new List<string>();
        string talep = null;
        Pencere(f =>
        {
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
            Tus(f, Keys.F11);
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), d =>
            {
                if (d.Text == "Yetkili Girişi")
                {
                    var link = Ui.Find<LinkLabel>(d);
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
                    Ui.Answer(d, DialogResult.Cancel);
                }
                else if (d.Text == "Yetkili Şifre Kurtarma")
                {
                    var boxes = Ui.All(d).OfType<TextBox>().ToList();
                    talep = boxes[0].Text;
                    boxes[1].Text = Convert.ToBase64String(new byte[384]);
                    boxes[2].Text = boxes[3].Text = "abcd";
                    Ui.Click(d, "Şifreyi sıfırla");
                    d.Close();
                }
                else Ui.Answer(d, DialogResult.OK);
            }));
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
            Assert.True((bool)typeof(Form1).GetField("yetkili", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.StartsWith("IMO-RESET-V1|", talep);
        Assert.Contains(seen, s => s.Contains("Kurtarma kodu geçersiz."));
    }

    [Fact]
    public void BolgeTablosuYetkisizKilitliEkleDegistirKaydetAktifSilinemez()
    {
        var seen = new List<string>();
        Pencere(f =>
        {
            Tus(f, Keys.F1);
            Assert.True(Ui.Find<DataGridView>(f).ReadOnly);
            Assert.False(Ui.Find<Button>(f, b => b.Text == "KAYDET").Enabled);
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
            Tus(f, Keys.F1);
            seen.AddRange(Ui.Run(() => Ui.Click(f, "YENİ BÖLGE EKLE"), d => { Ui.Find<TextBox>(d).Text = "ANKARA"; Ui.Click(d, "EKLE"); }));
            var grid = Ui.Find<DataGridView>(f);
            Satir(grid, "ANKARA").Cells["K2"].Value = 1.25;
            seen.AddRange(Ui.Run(() => Ui.Click(f, "KAYDET"), d => Ui.Answer(d, DialogResult.OK)));
            grid.CurrentCell = Satir(grid, "TEST").Cells[1];
            seen.AddRange(Ui.Run(() => Ui.Click(f, "SEÇİLİ BÖLGEYİ SİL"), d => Ui.Answer(d, DialogResult.OK)));
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.Contains(seen, s => s.Contains("Kaydedildi."));
        Assert.Contains(seen, s => s.Contains("Aktif bölge silinemez."));
        Assert.Equal(1.25, Veri.Calistir("SELECT K2 FROM Bolge WHERE Ad='ANKARA'"));
    }

    [Fact]
    public void MusteriKaydiGonderilirMerkezdenSecilenBolumlerAlinirVeVarsayilanlaraDonulur()
    {
        bool Gonderildi() { try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Veri.MusteriKaydi), null, DataProtectionScope.CurrentUser)).Contains("\"sent\":true"); } catch (IOException) { return false; } }
        var seen = new List<string>();
        bool bitti = false;
        try
        {
            Ui.Run(() => MusteriIlkKurulum.Tamamla(), d => Ui.Doldur(d, "Örnek Ltd", "Ali Veli", "0212 555 00 00", "ali@ornek.com"));
            // The saved customer record is sent to the customer server, which takes it.
            using (var gonderim = new MusteriGonderim())
            {
                gonderim.Baslat();
                Assert.True(SpinWait.SpinUntil(Gonderildi, 20000));
            }
            Assert.Contains("\"received\"", File.ReadAllText(Veri.SunucuDurumu));
            Pencere(f =>
            {
                seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
                Menu(f, "Yedekleme İşlemleri");
                seen.AddRange(Ui.Run(() => { Ui.Click(f, "LİSANS MERKEZİNDEN AYARLARI AL"); while (!bitti) Application.DoEvents(); }, d =>
                {
                    if (d.Text != "Lisans merkezinden ayarları al") { bitti |= !d.Text.StartsWith("Ayar aktarımını onayla"); Ui.Answer(d, DialogResult.Yes); return; }
                    // The settings name a region that is not here, so the regions go along.
                    foreach (var bolum in new[] { "Birim maliyetler", "Genel ayarlar" }) Ui.Find<CheckBox>(d, c => c.Text == bolum).Checked = true;
                    Ui.Find<Button>(d, b => b.Text.StartsWith("Seçilen bölümleri al")).PerformClick();
                }));
                Assert.Equal(12000.0, Veri.Calistir("SELECT Tutar FROM Maliyet WHERE Sinif=2 AND Grup='A'"));
                Assert.Equal("MERKEZ BÖLGE", Veri.Calistir("SELECT Bolge FROM Ayar WHERE Id=1"));
                Assert.Equal(0L, Veri.Calistir("SELECT COUNT(*) FROM Hizmet WHERE Ad='Tesisat projesi' AND Katsayi=0.25"));
                // Back to the central defaults: every section replaced after a question.
                Menu(f, "Yedekleme İşlemleri");
                bitti = false;
                seen.AddRange(Ui.Run(() => { Ui.Click(f, "VARSAYILAN DEĞERLERE DÖN"); while (!bitti) Application.DoEvents(); }, d =>
                {
                    bitti |= !Ui.Text(d).Contains("Devam edilsin mi?");
                    Ui.Answer(d, DialogResult.Yes);
                }));
            }, d => Ui.Answer(d, DialogResult.OK));
        }
        finally { File.Delete(Veri.MusteriKaydi); }
        Assert.Contains(seen, s => s.Contains("Birlikte aktarılması gereken bölümler: Bölge katsayıları\n"));
        Assert.Contains(seen, s => s.Contains("Seçilen ayarlar aktarıldı."));
        Assert.Contains(seen, s => s.Contains("Güncel merkezi ayarlar yüklendi."));
        Assert.Equal(0L, Veri.Calistir("SELECT COUNT(*) FROM Maliyet WHERE Grup='C'"));
        Assert.Equal(0.25, Veri.Calistir("SELECT Katsayi FROM Hizmet WHERE Ad='Tesisat projesi'"));
    }

    [Fact]
    public void YapiTuruVeGrubuEklenirSilinirAktifTurKorunur()
    {
        var seen = new List<string>();
        Pencere(f =>
        {
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
            foreach (var (tus, ad) in new[] { (Keys.F3, "VI. Sınıf Yapılar"), (Keys.F4, "AB"), (Keys.F4, "e") })
            {
                Tus(f, tus);
                seen.AddRange(Ui.Run(() => Ui.Click(f, "YENİ KAYIT EKLE"), d => { if (d.Text.StartsWith("Yeni")) { Ui.Find<TextBox>(d).Text = ad; Ui.Click(d, "EKLE"); } else Ui.Answer(d, DialogResult.OK); }));
                seen.AddRange(Ui.Run(() => Ui.Click(f, "KAYDET"), d => Ui.Answer(d, DialogResult.OK)));
            }
            Assert.Equal(5L, Veri.Calistir("SELECT COUNT(*) FROM Maliyet WHERE Sinif=6"));
            Assert.Equal(6L, Veri.Calistir("SELECT COUNT(*) FROM Maliyet WHERE Grup='E'"));
            Assert.Equal(DBNull.Value, Veri.Calistir("SELECT K6 FROM Oran"));
            // The group goes with its prices; the active building type stays.
            foreach (var (tus, ad) in new[] { (Keys.F4, "E"), (Keys.F3, "II. Sınıf Yapılar") })
            {
                Tus(f, tus);
                var grid = Ui.Find<DataGridView>(f);
                grid.CurrentCell = Satir(grid, ad).Cells["Ad"];
                seen.AddRange(Ui.Run(() => Ui.Click(f, "SEÇİLİ KAYDI SİL"), d => Ui.Answer(d, DialogResult.Yes)));
                seen.AddRange(Ui.Run(() => Ui.Click(f, "KAYDET"), d => Ui.Answer(d, DialogResult.OK)));
            }
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.Contains(seen, s => s.Contains("Geçersiz veya mevcut kayıt."));
        Assert.Contains(seen, s => s.Contains("Aktif yapı türü veya son grup silinemez."));
        Assert.Equal(0L, Veri.Calistir("SELECT COUNT(*) FROM Maliyet WHERE Grup='E'"));
        Assert.Equal(4L, Veri.Calistir("SELECT COUNT(*) FROM Maliyet WHERE Sinif=2"));
    }

    [Fact]
    public void TabloDegisikligiKaydedilirAyrilirkenSorulur()
    {
        var seen = new List<string>();
        Pencere(f =>
        {
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
            Tus(f, Keys.F5);
            var grid = Ui.Find<DataGridView>(f);
            grid.Rows.Cast<DataGridViewRow>().First(r => Equals(r.Cells["Sinif"].Value, 1L) && Equals(r.Cells["Grup"].Value, "C")).Cells["Tutar"].Value = 2500.0;
            seen.AddRange(Ui.Run(() => Ui.Click(f, "KAYDET"), d => Ui.Answer(d, DialogResult.OK)));
            Tus(f, Keys.F8);
            Ui.Find<DataGridView>(f).Rows[0].Cells["KDV"].Value = 10.0;
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F7), d => Ui.Answer(d, d.Text.StartsWith("Kaydedilmemiş") ? DialogResult.Yes : DialogResult.OK)));
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.Contains(seen, s => s.StartsWith("Kaydedilmemiş değişiklikler"));
        Assert.Equal(2500.0, Veri.Calistir("SELECT Tutar FROM Maliyet WHERE Sinif=1 AND Grup='C'"));
        Assert.Equal(10.0, Veri.Calistir("SELECT KDV FROM Ayar WHERE Id=1"));
    }

    [Fact]
    public void HakkindaSayfasiDestekBilgisiVeLisansDugmesi()
    {
        var seen = new List<string>();
        string hakkinda = null, durum = null;
        Pencere(f =>
        {
            Menu(f, "Hakkında ve Teknik Destek");
            hakkinda = Ui.Text(f);
            durum = Lisans.Kontrol().message;
            seen.AddRange(Ui.Run(() => Ui.Click(f, "Destek Bilgilerini Kopyala"), d => Ui.Answer(d, DialogResult.OK)));
            seen.AddRange(Ui.Run(() => Menu(f, "Lisans İşlemleri"), d => d.Close()));
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.Contains("Lisans sahibi: " + Lisans.LisansSahibi(), hakkinda);
        Assert.Contains(durum, hakkinda);
        Assert.Contains(seen, s => s.Contains("Destek bilgileri panoya kopyalandı."));
        Assert.Contains(seen, s => s.Contains("Bilgisayar kodu"));
    }

    static DataGridViewRow Satir(DataGridView grid, string ad) =>
        grid.Rows.Cast<DataGridViewRow>().First(r => Equals(r.Cells["Ad"].Value, ad));

    // Answers the file dialog with a path, and any message with Yes.
    static Action<Form> Dosya(string path) => d =>
    {
        if (d.GetType().Name != "DialogForm") { Ui.Answer(d, DialogResult.Yes); return; }
        Ui.All(d).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Ui.Find<Button>(d, b => b.Text is "Save" or "Open").PerformClick();
    };

    [Fact]
    public void YedekAlGeriYukleVeBozukYedekReddedilir()
    {
        var klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        string yedek = Path.Combine(klasor, "yedek.db"), bozuk = Path.Combine(klasor, "bozuk.db");
        File.WriteAllText(bozuk, "bozuk");
        var seen = new List<string>();
        Pencere(f =>
        {
            seen.AddRange(Ui.Run(() => Tus(f, Keys.F11), Sifre("1234")));
            Menu(f, "Yedekleme İşlemleri");
            seen.AddRange(Ui.Run(() => Ui.Click(f, "YEDEK AL"), Dosya(yedek)));
            Veri.Calistir("UPDATE Ayar SET KDV=1 WHERE Id=1");
            seen.AddRange(Ui.Run(() => Ui.Click(f, "YEDEKTEN GERİ YÜKLE"), Dosya(yedek)));
            Menu(f, "Yedekleme İşlemleri");
            seen.AddRange(Ui.Run(() => Ui.Click(f, "YEDEKTEN GERİ YÜKLE"), Dosya(bozuk)));
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.Contains(seen, s => s.Contains("Yedek başarıyla oluşturuldu."));
        Assert.Contains(seen, s => s.Contains("Geri yükleme tamamlandı."));
        Assert.Contains(seen, s => s.StartsWith("Geri yükleme hatası"));
        Assert.Equal(20.0, Veri.Calistir("SELECT KDV FROM Ayar WHERE Id=1"));
    }

    [Fact]
    public void ReferansListesiExceleAktarilirVeYazdirmaOnizlemesiAcilir()
    {
        string xlsx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        var seen = new List<string>();
        string baslik = null; double ilk = 0;
        object tur = null, kayitli = Veri.Calistir("SELECT Sinif FROM Ayar WHERE Id=1");
        var acilis = Pencere(f =>
        {
            Tus(f, Keys.F9);
            tur = Ui.Find<ComboBox>(f, c => c.DataSource != null).SelectedValue;
            var grid = Ui.Find<DataGridView>(f);
            baslik = grid.Columns[1].HeaderText; ilk = Convert.ToDouble(grid.Rows[0].Cells[1].Value);
            Assert.All(grid.Rows[0].Cells.Cast<DataGridViewCell>(), c => Assert.True(Convert.ToDouble(c.Value) > 0));
            seen.AddRange(Ui.Run(() => Ui.Click(f, "Excel'e aktar"), Dosya(xlsx)));
            seen.AddRange(Ui.Run(() => Ui.Click(f, "Sayfayı Yazdır"), d => d.Close()));
        }, d => Ui.Answer(d, DialogResult.OK));
        Assert.DoesNotContain(acilis, s => s.Contains("bulunamadı"));
        Assert.Equal(kayitli, tur);
        Assert.Contains(seen, s => s.Contains("Excel dosyası kaydedildi."));
        Assert.Contains(seen, s => s.Contains("Baskı ön izleme"));
        using var kitap = new ClosedXML.Excel.XLWorkbook(xlsx);
        var sayfa = kitap.Worksheet("Referans");
        Assert.Equal(baslik, sayfa.Cell(2, 2).GetString());
        Assert.Equal(ilk, sayfa.Cell(3, 2).GetDouble());
    }
}
