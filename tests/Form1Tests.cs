using System.Reflection;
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
}
