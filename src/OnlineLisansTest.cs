/*
 * Self-test of signature checking, shown in a message box. It reads a saved server reply,
 * online_test.json, from the desktop and expects its signature to verify. It then flips one bit of
 * the first payload byte, and separately one bit of the first signature byte, and expects both
 * altered copies to fail. The test passes only if all three results are as expected.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace QUARITRO;

static class OnlineLisansTest
{
    internal static void Calistir()
    {
        try
        {
            string yol = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "online_test.json");
            string yanit = File.ReadAllText(yol);

            using JsonDocument root =
                JsonDocument.Parse(yanit);
            string payload = root.RootElement.GetProperty("payload")
                .GetString()!;
            string signature = root.RootElement.GetProperty("signature")
                .GetString()!;

            bool orijinal = OnlineLisansImza.Dogrula(payload, signature);
            byte[] payloadBytes = Convert.FromBase64String(payload);
            // XOR with 1 flips only the lowest bit. An empty payload would throw
            // IndexOutOfRangeException, which the catch below reports.
            payloadBytes[0] ^= 1;
            bool dataDegisti = OnlineLisansImza.Dogrula(
                Convert.ToBase64String(payloadBytes), signature);
            byte[] signatureBytes = Convert.FromBase64String(signature);
            signatureBytes[0] ^= 1;
            bool signatureDegisti = OnlineLisansImza.Dogrula(
                payload, Convert.ToBase64String(signatureBytes));

            bool basarili = orijinal && !dataDegisti && !signatureDegisti;
            MessageBox.Show(
                $"Orijinal imza: {orijinal}\n" +
                $"Degistirilmis veri: {dataDegisti}\n" +
                $"Degistirilmis imza: {signatureDegisti}\n\n" +
                (basarili ? "TUM TESTLER BASARILI" : "TEST BASARISIZ"),
                "GALNETEC RSA TESTI",
                MessageBoxButtons.OK,
                basarili ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }
        catch (Exception hata)
        {
            // A missing file, bad JSON or missing properties are reported with the exception
            // message.
            MessageBox.Show(hata.Message, "Test hatasi");
        }
    }
}
