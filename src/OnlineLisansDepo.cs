/*
 * Keeps the device key, the last license response and the last decision response as separate
 * DPAPI-encrypted UTF-8 files for the current user. Yaz writes through a temp file and a replacing
 * move. Oku returns null for a missing, undecryptable or unreadable file, and deletes the
 * undecryptable one. The internal members are thin wrappers that choose the file.
 */
using System.Security.Cryptography;
using System.Text;
namespace QUARITRO;
///<summary>
///Çevrimiçi lisans verilerini kullanıcıya özel şifreli dosyalarda saklar ve okur.
///</summary>
internal static class OnlineLisansDepo{
static readonly string Klasor=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALNETEC","IMO_V3","OnlineLisans");
static readonly string AnahtarDosyasi=Path.Combine(Klasor,"cihaz.dat");
static readonly string LisansDosyasi=Path.Combine(Klasor,"lisans.dat");
static readonly string KararDosyasi=Path.Combine(Klasor,"karar.dat");
/// <summary>
/// Creates the folder so a first write works. Moving the finished .tmp over the target keeps a
/// half-written file from sitting under the real name.
/// </summary>
static void Yaz(string dosya,string veri){
Directory.CreateDirectory(Klasor);
var protected_=ProtectedData.Protect(Encoding.UTF8.GetBytes(veri),null,DataProtectionScope.CurrentUser);
var geçici=dosya+".tmp";File.WriteAllBytes(geçici,protected_);File.Move(geçici,dosya,true);
}
static string?Oku(string dosya){
if(!File.Exists(dosya))return null;
try{
var bytes=ProtectedData.Unprotect(File.ReadAllBytes(dosya),null,DataProtectionScope.CurrentUser);
return Encoding.UTF8.GetString(bytes);
}catch(CryptographicException){
// Çözülemeyen dosya silinir ve okunamamış sayılır.
try{VarsaSil(dosya);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
return null;
}catch(IOException){
return null;
}
}
/// <summary>
/// Keeps the stored key only if it is exactly 64 lowercase hex digits. A missing, unreadable or
/// malformed key is replaced, so callers then get a different key than before.
/// </summary>
internal static string AnahtarGetir(){
var mevcut=Oku(AnahtarDosyasi);
if(mevcut!=null&&mevcut.Length==64&&System.Text.RegularExpressions.Regex.IsMatch(mevcut,"^[a-f0-9]{64}$"))return mevcut;
return AnahtarYenile();
}
/// <summary>
/// Overwrites any existing key with a freshly generated one.
/// </summary>
internal static string AnahtarYenile(){var anahtar=OnlineLisans.YeniAnahtar();Yaz(AnahtarDosyasi,anahtar);return anahtar;}
internal static void LisansKaydet(string yanit)=>Yaz(LisansDosyasi,yanit);
internal static string?LisansOku()=>Oku(LisansDosyasi);
internal static void KararKaydet(string yanit)=>Yaz(KararDosyasi,yanit);
internal static string?KararOku()=>Oku(KararDosyasi);
internal static void KararSil()=>VarsaSil(KararDosyasi);
internal static void LisansSil()=>VarsaSil(LisansDosyasi);
/// <summary>
/// File.Delete does nothing for an absent file, and a missing folder is ignored.
/// </summary>
static void VarsaSil(string dosya){try{File.Delete(dosya);}catch(DirectoryNotFoundException){}}
}
