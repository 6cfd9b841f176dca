using System.Reflection;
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
