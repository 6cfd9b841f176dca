/*
 * Finds a writable data folder, seeds the working SQLite database from a bundled starting copy,
 * and updates its schema once per process before handing out connections. Seeding, schema updates,
 * backups and restores all take one lock. A backup is copied into a temporary file, checked and
 * then moved over the target. A restore checks the source, saves the current database to a
 * protection copy, overwrites the working file, and makes the schema step run again. A marker file
 * tracks whether central first setup is pending, started or finished.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
namespace QUARITRO;
public static class Veritabani
{
    public static readonly string ProgramKlasoru = AppContext.BaseDirectory;
    /// <summary>
    /// Static initializers run in text order, so ProgramKlasoru is already set when this
    /// initializer uses it, and DosyaYolu sees the final Klasor.
    /// </summary>
    public static readonly string Klasor = VeriKlasoruHazirla();
    public static readonly string DosyaYolu = Path.Combine(Klasor, "IMODATA.db");
    static readonly object Kilit = new();
    /// <summary>
    /// Volatile lets BaglantiAc read this flag without the lock; the flag is re-checked inside the
    /// lock before any schema work.
    /// </summary>
    static volatile bool semaHazir;
    static string VeriKlasoruHazirla()
    {
        string hedef = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GALNETEC", "IMO_V3");
        // Only IO and access errors fall back to the program folder; other exceptions propagate
        // from the static initializer.
        try { Directory.CreateDirectory(hedef); HerkeseYazmaIzniVer(hedef); EskiVerileriKopyala(ProgramKlasoru, hedef); return hedef; }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        { DemoSunucu.Log("Veri klasörü ProgramData'da açılamadı, program klasörü kullanılıyor: " + e.Message); return ProgramKlasoru; }
    }
    /// <summary>
    /// Gives built-in Users modify rights that are inherited by files and subfolders. If the rights
    /// cannot be changed, the folder keeps its existing ACL.
    /// </summary>
    static void HerkeseYazmaIzniVer(string klasor)
    {
        try
        {
            var di = new DirectoryInfo(klasor);
            var acl = di.GetAccessControl();
            var kullanicilar = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            acl.AddAccessRule(new FileSystemAccessRule(kullanicilar, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(acl);
        }
        catch (UnauthorizedAccessException) { }
        catch (InvalidOperationException) { }
        catch (PlatformNotSupportedException) { }
    }
    static void EskiVerileriKopyala(string eski, string yeni)
    {
        // Comparing full paths without trailing backslashes and ignoring case means the fallback
        // case, where the data folder is the program folder, copies nothing.
        if (string.Equals(Path.GetFullPath(eski).TrimEnd('\\'), Path.GetFullPath(yeni).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase)) return;
        string eskiDb = Path.Combine(eski, "IMODATA.db"), hedefDb = Path.Combine(yeni, "IMODATA.db");
        // Data is moved only when the new folder has no database and the old one has one, so
        // existing data is never overwritten.
        if (File.Exists(hedefDb) || !File.Exists(eskiDb)) return;
        foreach (var dosya in new[] { "yetkili.dat", "merkezi-kurulum.bekliyor", "IMODATA.db-wal", "IMODATA.db-shm" })
        {
            string kaynak = Path.Combine(eski, dosya);
            if (File.Exists(kaynak)) File.Copy(kaynak, Path.Combine(yeni, dosya), true);
        }
        // Kopyalama sırasında görünür bir yarım hedef bırakmamak için önce geçici dosyaya kopyalanır.
        string gecici = hedefDb + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.Copy(eskiDb, gecici); File.SetAttributes(gecici, FileAttributes.Normal); File.Move(gecici, hedefDb); }
        finally { if (File.Exists(gecici)) File.Delete(gecici); }
        DemoSunucu.Log("Veriler taşındı: " + eski + " -> " + yeni);
    }
    // Şema kontrolünün bir sonraki bağlantıda yeniden çalışmasını sağlar.
    internal static void SemaKontrolunuYenile() => semaHazir = false;
    static string MerkeziKurulumIsareti => Path.Combine(Klasor, "merkezi-kurulum.bekliyor");
    public static bool MerkeziIlkKurulumBekliyor => File.Exists(MerkeziKurulumIsareti);
    // Deneme yalnızca ilk seferde başlatılır; otomatik ikinci deneme engellenir.
    public static bool MerkeziIlkKurulumDenemesiniBaslat()
    {
        // The marker must exist because ReadAllText throws otherwise. Seeding writes "1"; the
        // first call turns it into "2" and returns true, and every later call returns false.
        bool ilkDeneme = File.ReadAllText(MerkeziKurulumIsareti) == "1";
        if (ilkDeneme) File.WriteAllText(MerkeziKurulumIsareti, "2");
        return ilkDeneme;
    }
    public static void MerkeziIlkKurulumTamamla() => File.Delete(MerkeziKurulumIsareti);
    public static SqliteConnection BaglantiAc()
    {
        lock (Kilit)
            if (!File.Exists(DosyaYolu))
            {
                // Başlangıç verisi exe klasöründe salt okunur tutulur. İlk açılışta yazılabilir veri klasörüne kopyalanır.
                string baslangic = Path.Combine(ProgramKlasoru, "IMODATA.baslangic.db");
                if (!File.Exists(baslangic)) throw new FileNotFoundException("Baslangic veritabani bulunamadi: " + baslangic);
                string gecici = Path.Combine(Klasor, Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.Copy(baslangic, gecici); File.SetAttributes(gecici, FileAttributes.Normal);
                    // Windows'ta File.Move üzerine yazamaz. Eş zamanlı başlatmada hedef oluştuysa güvenli veriyi kullanırız.
                    bool atandi = false;
                    try { File.Move(gecici, DosyaYolu); atandi = true; }
                    catch (IOException) when (File.Exists(DosyaYolu)) { }
                    // Only the process whose move succeeded starts the central setup marker.
                    if (atandi) File.WriteAllText(MerkeziKurulumIsareti, "1");
                }
                finally { if (File.Exists(gecici)) File.Delete(gecici); }
            }
        // ReadWrite without Create makes a missing file fail instead of silently creating an empty
        // database.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DosyaYolu, Mode = SqliteOpenMode.ReadWrite }.ToString());
        try
        {
            c.Open();
            if (semaHazir) return c;
            lock (Kilit)
            {
                if (semaHazir) return c;
                using var tx = c.BeginTransaction();
                void Run(string sql) { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
                Run("CREATE TABLE IF NOT EXISTS MaliyetSinif(Id INTEGER PRIMARY KEY)");
                Run("INSERT OR IGNORE INTO MaliyetSinif SELECT DISTINCT Sinif FROM Maliyet");
                var ids = new List<int>();
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT Id FROM Sinif"; using var r = cmd.ExecuteReader(); while (r.Read()) ids.Add(r.GetInt32(0)); }
                foreach (var id in ids)
                {
                    // Ids are checked before they are spliced into SQL text below. An out-of-range
                    // id leaves the transaction uncommitted and the connection disposed.
                    if (id is < 1 or > 100) throw new InvalidOperationException("Sınıf numarası 1-100 arasında olmalıdır.");
                    foreach (var tablo in new[] { "Bolge", "Oran" })
                    {
                        // Each class needs its own REAL column in Bolge and Oran; class 7, for
                        // example, gets K7 if it is missing.
                        bool kolonVar = false; using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "PRAGMA table_info(" + tablo + ")"; using var r = cmd.ExecuteReader(); while (r.Read()) if (r.GetString(1) == "K" + id) kolonVar = true; }
                        if (!kolonVar) Run($"ALTER TABLE {tablo} ADD COLUMN K{id} REAL");
                    }
                }
                Run("INSERT OR IGNORE INTO MaliyetSinif SELECT Id FROM Sinif");
                // Adds a Maliyet row with a NULL amount for each class and group pair; rows that
                // conflict with a constraint are skipped.
                Run("INSERT OR IGNORE INTO Maliyet(Sinif,Grup,Tutar) SELECT Sinif.Id,Grup.Ad,NULL FROM Sinif CROSS JOIN Grup");
                bool hasDefault = false;
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "PRAGMA table_info(Ayar)"; using var r = cmd.ExecuteReader(); while (r.Read()) if (r.GetString(1) == "VarsayilanGrup") hasDefault = true; }
                if (!hasDefault) Run("ALTER TABLE Ayar ADD COLUMN VarsayilanGrup TEXT NOT NULL DEFAULT '1A'");
                // Resets the default when it is NULL or names no priced pair. 1A wins if priced,
                // otherwise the lowest class and then group. With 1A at 0, 2B at 50 and 3A at 20,
                // the result is "2B"; with nothing priced it is ''.
                Run("UPDATE Ayar SET VarsayilanGrup=COALESCE((SELECT Sinif || Grup FROM Maliyet WHERE Tutar > 0 ORDER BY CASE WHEN Sinif=1 AND Grup='A' THEN 0 ELSE 1 END,Sinif,Grup LIMIT 1),'') WHERE VarsayilanGrup IS NULL OR NOT EXISTS(SELECT 1 FROM Maliyet WHERE Tutar > 0 AND Sinif || Grup=Ayar.VarsayilanGrup)");
                tx.Commit();
                // Set only after commit, so a failed update is retried on the next connection.
                semaHazir = true;
            }
            return c;
        }
        catch { c.Dispose(); throw; }
    }
    static SqliteConnection YedekBaglanti(string path, SqliteOpenMode mode)
    {
        // Pooling is off so no pooled handle keeps the file open after dispose, which lets the
        // file be moved or deleted.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        try { c.Open(); return c; }
        catch { c.Dispose(); throw; }
    }
    static void YedekDogrula(SqliteConnection c, bool baslangic = false)
    {
        // integrity_check must return exactly one row, and that row must be "ok".
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA integrity_check"; using var r = cmd.ExecuteReader(); if (!r.Read() || r.GetString(0) != "ok" || r.Read()) throw new InvalidDataException("Veritabanı bütünlük kontrolü başarısız."); }
        // LIMIT 0 compiles each query without reading rows, so a missing table or column throws.
        foreach (var sql in new[] { "SELECT Id,Ad,Katsayi FROM Sinif", "SELECT Ad FROM Grup", "SELECT Sinif,Grup,Tutar FROM Maliyet", "SELECT Alan FROM Oran", "SELECT Ad FROM Bolge", "SELECT Ad,Katsayi FROM Hizmet", "SELECT Miktar,Katsayi FROM Yineleme", "SELECT Id,Bolge,Hizmet,Sinif,MHO,KDV,Basamak,Dekont FROM Ayar" })
        { using var cmd = c.CreateCommand(); cmd.CommandText = sql + " LIMIT 0"; using var r = cmd.ExecuteReader(); }
        // Ayar'daki varsayılan seçimler mevcut bir bölge, hizmet ve sınıfı göstermelidir.
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM Ayar a WHERE a.Id=1 AND EXISTS(SELECT 1 FROM Bolge b WHERE b.Ad=a.Bolge) AND EXISTS(SELECT 1 FROM Sinif s WHERE s.Id=a.Sinif) AND EXISTS(SELECT 1 FROM Hizmet h WHERE h.Ad=a.Hizmet)"; if (!baslangic&&Convert.ToInt64(cmd.ExecuteScalar())!=1) throw new InvalidDataException("Yedekte geçerli aktif bölge veya ayar bulunamadı."); }
        var ids = new List<int>();
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT Id FROM Sinif"; using var r = cmd.ExecuteReader(); while (r.Read()) ids.Add(r.GetInt32(0)); }
        foreach (var id in ids)
        {
            if (id is < 1 or > 100) throw new InvalidDataException("Geçersiz sınıf numarası.");
            foreach (var tablo in new[] { "Bolge", "Oran" }) { using var cmd = c.CreateCommand(); cmd.CommandText = $"SELECT K{id} FROM {tablo} LIMIT 0"; using var r = cmd.ExecuteReader(); }
        }
    }
    /// <summary>
    /// Full paths are compared case-insensitively against the database files in both folders, so
    /// relative paths cannot slip past the check.
    /// </summary>
    static void YedekYoluKontrol(string path) {
        string full=Path.GetFullPath(path);
        foreach(var dosya in new[]{"IMODATA.db","IMODATA.baslangic.db","IMODATA.db-wal","IMODATA.db-shm","IMODATA.db-journal"})
            if(string.Equals(full,Path.Combine(Klasor,dosya),StringComparison.OrdinalIgnoreCase)||string.Equals(full,Path.Combine(ProgramKlasoru,dosya),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Programın kendi veritabanı dosyasını seçmeyiniz.");
    }
    public static void YedekAl(string path) => YedekAl(path,false);
    internal static void YedekAl(string path, bool baslangic)
    {
        YedekYoluKontrol(path);
        // The lock is held for the whole backup. BaglantiAc takes the same lock again, which is
        // allowed because Monitor locks are reentrant.
        path=Path.GetFullPath(path); lock (Kilit)
        {
            // Eşzamanlı yedeklemeler aynı geçici dosyayı silip karışık yedek mühürlemesin.
            string geciciYedek = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var kaynak = BaglantiAc())
                using (var cikti = YedekBaglanti(geciciYedek, SqliteOpenMode.ReadWriteCreate))
                {
                    kaynak.BackupDatabase(cikti);
                    YedekDogrula(cikti,baslangic);
                }
                // The target is replaced only after the copy passed validation; on failure,
                // finally removes the temporary file.
                File.Move(geciciYedek, path, true);
            }
            finally { if (File.Exists(geciciYedek)) File.Delete(geciciYedek); }
        }
    }
    public static string YedekGeriYukle(string path) => YedekGeriYukle(path,false);
    internal static string YedekGeriYukle(string path,bool baslangic)
    {
        YedekYoluKontrol(path);
        lock (Kilit)
        {
            // The source is checked read-only before anything changes; a bad backup throws here.
            using (var temp = YedekBaglanti(path, SqliteOpenMode.ReadOnly)) YedekDogrula(temp);
            // Geri yükleme de geri alınamaz olduğu için önce mevcut üretim veritabanı ayrı bir koruma kopyasına
            // alınır. Yedek seçilmiş olsa bile son çalışan duruma elle dönülebilir.
            string korumaKlasoru = Path.Combine(Klasor, "GuvenlikYedekleri");
            Directory.CreateDirectory(korumaKlasoru);
            string korumaYolu = Path.Combine(korumaKlasoru,
                "GeriYuklemeOncesi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N") + ".db");
            // The flag is passed through so that, in the starting-data case, the protection copy
            // skips the Ayar check.
            YedekAl(korumaYolu,baslangic);
            // SQLite's backup API copies every page of the source into the working file.
            using (var src = YedekBaglanti(path, SqliteOpenMode.ReadOnly)) using (var dst = YedekBaglanti(DosyaYolu, SqliteOpenMode.ReadWrite)) src.BackupDatabase(dst);
            semaHazir = false;
            // The protection copy's path is returned so the caller can go back to it.
            return korumaYolu;
        }
    }
}
