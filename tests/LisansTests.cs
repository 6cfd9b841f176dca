using System.Text;
using QUARITRO;
namespace QUARITRO.Tests;

[Collection("ui")]
public class LisansTests
{
    [Fact]
    public void LisansEkraniImzasizKodVeOnlineEtkinlestirmeReddedilir()
    {
        // A code of the right form for this device whose signature is not the licence server's.
        string kod = Convert.ToBase64String(Encoding.UTF8.GetBytes($"IMO-LIC-V3|{Lisans.Cihaz()}|0|{DateTime.UtcNow.AddYears(1).Ticks}|"))
            + "." + Convert.ToBase64String(new byte[384]);
        string son = null;
        bool kodAlani = false;
        var seen = Ui.Run(() => { using var f = new LisansEkrani(); f.ShowDialog(); }, d =>
        {
            if (d is not LisansEkrani) { Ui.Answer(d, DialogResult.Yes); return; }
            Ui.Click(d, "Lisans ayrıntılarını göster");
            Ui.Find<Button>(d, b => b.Text.StartsWith("Offline") && b.Text.EndsWith(" gir")).PerformClick();
            Ui.Find<TextBox>(d, t => t.Multiline).Text = kod;
            Ui.Click(d, "Offline lisansı etkinleştir");
            Ui.Find<Button>(d, b => b.Text == "" && b.Parent.Parent == d && b.Visible).PerformClick();
            // Closed once the online check has answered.
            Ui.Bekle(d, "kontrol ediliyor", () => { son = Ui.Text(d); kodAlani = Ui.Find<Button>(d, b => b.Text == "Offline kod alanını gizle").Enabled; d.Close(); });
        });
        Assert.Contains(seen, s => s.Contains("Lisans imzası geçersiz."));
        Assert.Contains("(no_active_license)", son);
        // The offline code toggle is usable again once the check is over.
        Assert.True(kodAlani);
        Assert.False(Lisans.Kontrol().ok && Lisans.ManuelLisansSecili);
    }
}
