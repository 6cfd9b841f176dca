using QUARITRO;
namespace QUARITRO.Tests;

[Collection("ui")]
public class HesaplamaTests
{
    public HesaplamaTests() => Veri.Sifirla();

    [Fact]
    public void UcretAlanMaliyetOranKatsayilarVeKdvIleHesaplanir()
    {
        // 200 m², 2A (10600), type 2 (1.0), band 500 K2 = 6 %, MHO 1, hizmet 0.35, region K2 1.
        var (matrah, dekont, basamak) = Hesaplama.Hesapla(200, 1, 2, "2A", false);
        Assert.Equal(200m * 10600m * 0.06m * 0.35m, matrah);
        Assert.Equal(Math.Round(matrah * 1.2m * 0.05m, 2), dekont);
        Assert.Equal(2, basamak);
        Assert.Equal(matrah * 1.2m, Hesaplama.Hesapla(200, 1, 2, "2A", true).matrah);
    }

    [Fact]
    public void AlanBandiUsttekiEnKucukSonraAlttakiEnBuyuk()
    {
        decimal Birim(decimal alan) => Hesaplama.Hesapla(alan, 1, 1, "1A", false).matrah / alan;
        Assert.Equal(Birim(100), Birim(50));          // below the first band: band 100
        Assert.Equal(2100m * 0.05m * 0.35m, Birim(101)); // just above 100: band 500
        Assert.Equal(2100m * 0.026m * 0.35m, Birim(30000)); // above the last band: the last band
    }

    [Fact]
    public void YinelemeHerTekrarIcinKendiKatsayisini()
    {
        decimal bir = Hesaplama.Hesapla(100, 1, 1, "1A", false).matrah;
        // 1.0 + 0.8 + 0.8 + 0.8 + 0.6 + 0.6
        Assert.Equal(Math.Round(bir * 4.6m, 2), Hesaplama.Hesapla(100, 6, 1, "1A", false).matrah);
    }

    [Theory]
    [InlineData(0, 1, "1A")]
    [InlineData(100, 0, "1A")]
    [InlineData(100, 1, "A")]
    [InlineData(100, 1, "101A")]
    public void GecersizGirdiReddedilir(int alan, int miktar, string kod) =>
        Assert.Throws<ArgumentException>(() => Hesaplama.Hesapla(alan, miktar, 1, kod, false));

    [Fact]
    public void FiyatsizGrupVeEksikKatsayiHesaplanmaz()
    {
        Assert.Throws<InvalidOperationException>(() => Hesaplama.Hesapla(100, 1, 1, "1C", false));
        Veri.Calistir("UPDATE Bolge SET K3=NULL");
        Assert.Throws<InvalidOperationException>(() => Hesaplama.Hesapla(100, 1, 1, "3A", false));
    }
}

[Collection("ui")]
public class VeritabaniTests
{
    [Fact]
    public void SemaGuncellemesiYeniSinifaSutunVeFiyatSatiriUnutulanVarsayilaniDuzeltir()
    {
        Veri.Sifirla();
        Veri.Calistir("INSERT INTO Sinif VALUES(7,'VII. Sınıf Yapılar',1); UPDATE Ayar SET VarsayilanGrup='1C' WHERE Id=1");
        Veritabani.SemaKontrolunuYenile();
        Assert.Equal(DBNull.Value, Veri.Calistir("SELECT K7 FROM Oran"));
        Assert.Equal(4L, Veri.Calistir("SELECT COUNT(*) FROM Maliyet WHERE Sinif=7 AND Tutar IS NULL"));
        Assert.Equal(7L, Veri.Calistir("SELECT Id FROM MaliyetSinif WHERE Id=7"));
        Assert.Equal("1A", Veri.Calistir("SELECT VarsayilanGrup FROM Ayar WHERE Id=1"));
    }
}
