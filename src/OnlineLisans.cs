/*
 * Sends activation queries to the license server as JSON POSTs through one shared HttpClient and
 * returns the raw status and body. Each request carries the device, product code, token, a fresh
 * nonce and the customer registration id.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace QUARITRO;
///<summary>
///GALNETEC İMO Proje V3.0 için istemci tarafı aktivasyon sorgusu.
///</summary>
internal static class OnlineLisans{
static readonly string ApiUrl=Sunucu.Adres("https://lisans.destek-merkezi.example/client_api.php");
const string UrunKodu="BO-000001";
/// <summary>
/// Redirects are not followed and each call times out after 15 seconds; timeouts and network
/// failures surface as exceptions from PostAsync.
/// </summary>
static readonly HttpClient Client=new(new HttpClientHandler{AllowAutoRedirect=false})
{Timeout=TimeSpan.FromSeconds(15)};
/// <summary>
/// 32 random bytes become 64 lowercase hex characters, the shape AnahtarGetir validates.
/// </summary>
internal static string YeniAnahtar()=>Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
internal static async Task<(int Http,string Yanit,string Nonce)>SorgulaAsync(string action,string token){
var nonce=Guid.NewGuid().ToString("N");
// customer_request_id is "" without a valid registration; offline_license is filled only for
// "enroll".
var json=JsonSerializer.Serialize(new{action,product=UrunKodu,device=Lisans.Cihaz(),token,nonce,customer_request_id=MusteriKimligi.KayitNo(),offline_license=action=="enroll"?Lisans.ManuelKod():""});
using var content=new StringContent(json,System.Text.Encoding.UTF8,"application/json");
using var response=await Client.PostAsync(ApiUrl,content);
// Non-success statuses are returned rather than thrown, together with the nonce that was sent.
var text=await response.Content.ReadAsStringAsync();return ((int)response.StatusCode,text,nonce);
}
}
