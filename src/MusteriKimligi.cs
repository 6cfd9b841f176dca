/*
 * Reads the encrypted customer record saved by the first-run form and accepts it only when it was
 * written for this device and product and has a 32-digit lowercase hex request id. Any failure,
 * such as a missing file, failed decryption, bad JSON or a missing property, turns into a fixed
 * fallback.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace QUARITRO;
///<summary>
///Lisans-dışı müşteri kaydı okuma yardımcıları.
///</summary>
internal static class MusteriKimligi{
/// <summary>
/// Returns the request id or ""; Tamamla treats a non-empty value as already registered, and
/// SorgulaAsync sends it.
/// </summary>
internal static string KayitNo(){try{
var dosya=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALNETEC","IMO_V3","Musteri","kayit.dat");
using var d=JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(dosya),null,DataProtectionScope.CurrentUser));
var root=d.RootElement;
// A record written for another device or product counts as no registration.
if(root.GetProperty("device").GetString()!=Lisans.Cihaz()||root.GetProperty("product").GetString()!="BO-000001")return "";
var id=root.GetProperty("request_id").GetString()??"";return Regex.IsMatch(id,"^[a-f0-9]{32}$")?id:"";
}catch{return "";}}
///<summary>Lisans raporunda gösterilecek firma ve kişi; okunamıyorsa açık boş değer.</summary>
internal static string KayitSahibi(){try{
var dosya=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALNETEC","IMO_V3","Musteri","kayit.dat");
using var d=JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(dosya),null,DataProtectionScope.CurrentUser));
var root=d.RootElement;
if(root.GetProperty("device").GetString()!=Lisans.Cihaz()||
 root.GetProperty("product").GetString()!="BO-000001")return "Müşteri kaydı yapılmadı";
// Uses the same id check as KayitNo, so both helpers agree on whether a registration exists.
if(!Regex.IsMatch(root.GetProperty("request_id").GetString()??"","^[a-f0-9]{32}$"))return "Müşteri kaydı yapılmadı";
var firma=(root.GetProperty("company").GetString()??"").Trim();
var kisi=(root.GetProperty("contact").GetString()??"").Trim();
// Both fields are required; company "A" and contact "B" give "A / B".
return string.IsNullOrWhiteSpace(firma)||string.IsNullOrWhiteSpace(kisi)?"Müşteri kaydı yapılmadı":firma+" / "+kisi;
}catch{return "Müşteri kaydı yapılmadı";}}
}
