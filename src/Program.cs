/*
 * Decides whether the main form may open and whether it may stay open. Main first completes
 * customer setup and refreshes server status. While the server rejects a customer field, it shows
 * the field and repeats setup. It then runs the automatic license check, loops on the license
 * dialog until a license is valid, and checks product availability unless a local license is being
 * used offline. After the form opens, a one-second timer repeats the server, license and product
 * checks on their own schedules and whenever network availability changes, ending the process when
 * they fail.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
namespace QUARITRO;
internal static class Program
{
    /// <summary>
    /// True when a valid local license is to be used without the server. That happens when either
    /// offline flag is set, or when a manual license is selected and the server is unreachable or
    /// no network is present.
    /// </summary>
    internal static bool YerelLisanslaCevrimdisi() => OnlineLisansYonetici.Cevrimdisi || DemoSunucu.Cevrimdisi ? Lisans.Kontrol().ok
        : (DemoSunucu.MerkezeUlasilamiyor || !NetworkInterface.GetIsNetworkAvailable()) &&
        Lisans.ManuelLisansSecili && Lisans.Kontrol().ok;
    /// <summary>
    /// Async checks are run through Task.Run and blocked on, so their awaits continue on the thread
    /// pool rather than the UI thread. An unknown rejected-field code maps to an empty label, and
    /// the message then ends with a plain period. Cancelling any setup or license dialog returns
    /// and ends the program.
    /// </summary>
    [STAThread]static void Main(){ApplicationConfiguration.Initialize();try{if(!MusteriIlkKurulum.Tamamla()) return;Task.Run(()=>DemoSunucu.Guncelle()).GetAwaiter().GetResult();while(DemoSunucu.KayitDuzeltilmeli){string alan=DemoSunucu.HataliAlan switch{"company"=>"Firma / Kurum","contact"=>"Yetkili kişi","phone"=>"Telefon","email"=>"E-posta","location"=>"İl / İlçe",_=>""};ModernMesaj.Show("Lisans merkezi müşteri bilgilerinizi kabul etmedi"+(alan.Length>0?" ("+alan+" alanı).":".")+"\n\nLütfen bilgileri kontrol edip düzeltin.","Müşteri bilgileri",MessageBoxButtons.OK,MessageBoxIcon.Warning);if(!MusteriIlkKurulum.Tamamla(true,DemoSunucu.HataliAlan))return;Task.Run(()=>DemoSunucu.Guncelle()).GetAwaiter().GetResult();}if (!DemoSunucu.Onay||DemoSunucu.YillikLisansVar) Task.Run(async()=>await Lisans.OtomatikKontrol()).GetAwaiter().GetResult();DemoSunucu.Log("Açılış kontrolü: "+Lisans.Kontrol()+" | exe="+Environment.ProcessPath+" | manuel="+Lisans.GecerliManuelLisans()+" | merkezi="+Lisans.Merkezi);while(!Lisans.Kontrol().ok) using(LisansEkrani l=new()){LisansIslemleri.DugmeEkle(l);if(l.ShowDialog()!=DialogResult.OK) return;}if(!YerelLisanslaCevrimdisi()&&UrunKontrol.GerekliMi()&&!Task.Run(async()=>await UrunKontrol.Kontrol()).GetAwaiter().GetResult()){ModernMesaj.Show(UrunKontrol.Mesaj,"Bilgilendirme");return;}if(!IlkKurulum.Tamamla())return;using Form1 f=new();using MusteriGonderim musteriSync=new();f.Shown+=(_,_)=>{if(!Lisans.DemoModu) musteriSync.Baslat();};using System.Windows.Forms.Timer t=new(){Interval=1000};var clock=System.Diagnostics.Stopwatch.StartNew();var next=clock.Elapsed+LisansAraligi();var productInterval=TimeSpan.FromMinutes(5);var nextProduct=clock.Elapsed+productInterval;int productFailures=0;bool wasAvailable=NetworkInterface.GetIsNetworkAvailable();
// The timer stops at the start of each tick and restarts in finally, so a slow await never
// overlaps the next tick. Ticks do nothing while a license dialog is open.
t.Tick+=async(_,_)=>{t.Stop();try{if(Application.OpenForms.OfType<LisansEkrani>().Any())return;bool available=NetworkInterface.GetIsNetworkAvailable();bool connectionChanged=available!=wasAvailable;wasAvailable=available;bool productDue=clock.Elapsed>=nextProduct && UrunKontrol.GerekliMi();
// && binds tighter than ||, so a due product check forces a server refresh only when the network
// is up and the local license is in offline use.
if(clock.Elapsed>=next||connectionChanged||productDue&&available&&YerelLisanslaCevrimdisi()){await DemoSunucu.Guncelle();if (!DemoSunucu.Onay || DemoSunucu.YillikLisansVar) await Lisans.OtomatikKontrol();next=clock.Elapsed+LisansAraligi();}
// An explicit shutdown from the server exits at once. Other failures are tolerated twice in a row:
// the counter goes 1 and 2 and the check is skipped, and at 3 the process exits. A success resets
// the counter.
if(productDue||connectionChanged&&available&&UrunKontrol.GerekliMi()){nextProduct=clock.Elapsed+productInterval;bool urunKontrolTamam=YerelLisanslaCevrimdisi()||await UrunKontrol.Kontrol();if(urunKontrolTamam)productFailures=0;else if(!UrunKontrol.AcikcaKapali&&++productFailures<3){}else{f.Enabled=false;ModernMesaj.Show(UrunKontrol.Mesaj,"Bilgilendirme");Environment.Exit(0);return;}}
// An invalid license disables the form and shows the license dialog over it. Cancelling, or
// closing the dialog while the license is still invalid, exits the process. Otherwise the next
// license check is rescheduled.
if(f.IsDisposed)return;if(!Lisans.Kontrol().ok){f.Enabled=false;f.UpdateStatus();using LisansEkrani r=new();LisansIslemleri.DugmeEkle(r);if(r.ShowDialog(f)!=DialogResult.OK||!Lisans.Kontrol().ok){Environment.Exit(0);return;}f.UpdateStatus();f.Enabled=true;next=clock.Elapsed+LisansAraligi();}f.UpdateStatus();}catch(Exception x){ModernMesaj.Show(x.Message,"Bilgilendirme");Environment.Exit(1);}finally{if(!f.IsDisposed)t.Start();}};t.Start();Application.Run(f);}catch(Exception ex){ModernMesaj.Show(ex.Message,"Program açılış hatası");}}
 /// <summary>
 /// Demo mode checks every 5 minutes. Otherwise the server's interval is clamped, so 0 becomes 1
 /// minute and 5000 becomes 1440 minutes.
 /// </summary>
 internal static TimeSpan LisansAraligi()=>TimeSpan.FromMinutes(Lisans.DemoModu?5:Math.Clamp(OnlineLisansYonetici.KontrolDakika,1,1440));}
/// <summary>
/// Mesaj is shared state: it holds the text of the last failed product check, and the startup and
/// timer paths both display it.
/// </summary>
internal static class UrunKontrol {private static readonly HttpClient Http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(8)};internal static string Mesaj="Ürün durumu doğrulanamadı.";internal static bool AcikcaKapali{get;private set;}
 /// <summary>
 /// Matching is case-insensitive, so "Offline" and "HYBRID" both skip the check.
 /// </summary>
 internal static bool GerekliMi()=>Lisans.DemoModu||Lisans.Merkezi&&!string.Equals(OnlineLisansYonetici.LisansTuru,"offline",StringComparison.OrdinalIgnoreCase)&&!string.Equals(OnlineLisansYonetici.LisansTuru,"hybrid",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Returns true only when the JSON "enabled" value is true. A false value sets AcikcaKapali and
 /// takes the server's message or a fallback. A non-success status, timeout, missing property or
 /// non-boolean value lands in catch, returns false, and leaves AcikcaKapali false.
 /// </summary>
 internal static async Task<bool> Kontrol(){AcikcaKapali=false;try{using var r=await Http.GetAsync(Sunucu.Adres("https://license-server.example/product_status.php?product=BO-000001"));r.EnsureSuccessStatusCode();using var doc=JsonDocument.Parse(await r.Content.ReadAsStringAsync());if(doc.RootElement.GetProperty("enabled").GetBoolean())return true;AcikcaKapali=true;Mesaj=doc.RootElement.TryGetProperty("message",out var m)?m.GetString()??"Ürün bakımda.":"Ürün bakımda.";return false;}catch{Mesaj="Ürün durumu doğrulanamadı. İnternet bağlantısını kontrol edin.";return false;}}}
