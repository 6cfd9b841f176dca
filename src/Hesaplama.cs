/*
 * Computes a project's design fee from floor area, repetition count, a building-type id and a
 * class code, reading the unit cost and every coefficient from the SQLite database. One term is
 * summed per repetition, each with its own repetition coefficient. VAT is then applied and the
 * amounts rounded, returning the chosen base amount, the receipt amount and the rounding digit
 * count.
 */

namespace QUARITRO;

public static class Hesaplama
{
    public static (decimal matrah, decimal dekont, int basamak) Hesapla(decimal alan, int miktar, int tur, string kod, bool kdv)
    {
        // The code is a number followed by one group character, so "3B" gives class 3 and group
        // "B"; the class must be 1..100 because it selects a column K1..K100.
        if (alan <= 0 || miktar < 1 || string.IsNullOrEmpty(kod) || kod.Length < 2 || !int.TryParse(kod[..^1], out var sinif) || sinif is < 1 or > 100) throw new ArgumentException("Geçersiz proje bilgisi.");
        string grup = kod[^1..];
        using var db = Veritabani.BaglantiAc();
        // A missing row or NULL throws, so an absent coefficient stops the calculation rather than
        // counting as zero.
        decimal Oku(string sql, params (string, object)[] a)
        {
            using var c = db.CreateCommand(); c.CommandText = sql;
            foreach (var x in a) c.Parameters.AddWithValue(x.Item1, x.Item2);
            var v = c.ExecuteScalar(); if (v == null || v == DBNull.Value) throw new InvalidOperationException("Gerekli katsayı veya birim maliyet bulunamadı."); return Convert.ToDecimal(v);
        }
        decimal maliyet = Oku("SELECT Tutar FROM Maliyet WHERE Sinif=$s AND Grup=$g", ("$s", sinif), ("$g", grup));
        if (maliyet <= 0) throw new InvalidOperationException("Birim maliyet pozitif olmalıdır.");
        decimal yapi = Oku("SELECT Katsayi FROM Sinif WHERE Id=$s", ("$s", tur));
        // Takes the row with the smallest Alan at or above the area, else the largest below it:
        // with rows 100 and 200, area 150 picks 200 and area 250 also picks 200; the value is a
        // percentage.
        decimal oran = Oku($"SELECT K{sinif} FROM Oran ORDER BY CASE WHEN Alan >= $a THEN 0 ELSE 1 END, CASE WHEN Alan >= $a THEN Alan ELSE -Alan END LIMIT 1", ("$a", (double)alan)) / 100m;
        decimal mho = Oku("SELECT MHO FROM Ayar WHERE Id=1"), hiz = Oku("SELECT Katsayi FROM Hizmet WHERE Ad=(SELECT Hizmet FROM Ayar WHERE Id=1)"), bol = Oku($"SELECT K{sinif} FROM Bolge WHERE Ad=(SELECT Bolge FROM Ayar WHERE Id=1)");
        if (oran <= 0 || bol <= 0 || yapi <= 0) throw new InvalidOperationException("Katsayılar pozitif olmalıdır.");
        decimal ham = 0;
        // Repetition i uses the coefficient of the largest Miktar not above i: with rows 1→1.0 and
        // 2→0.8, three repetitions give 1.0+0.8+0.8 = 2.6 times the single term.
        for (int i = 1; i <= miktar; i++) { decimal y = Oku("SELECT Katsayi FROM Yineleme WHERE Miktar <= $m ORDER BY Miktar DESC LIMIT 1", ("$m", i)); ham += alan * maliyet * yapi * oran * mho * y * hiz * bol; }
        decimal kdvli = ham * (1m + Oku("SELECT KDV FROM Ayar WHERE Id=1") / 100m); int bas = (int)Oku("SELECT Basamak FROM Ayar WHERE Id=1");
        // The receipt is a percentage of the VAT-inclusive amount whatever the kdv flag.
        return (Math.Round(kdv ? kdvli : ham, bas), Math.Round(kdvli * Oku("SELECT Dekont FROM Ayar WHERE Id=1") / 100m, bas), bas);
    }
}
