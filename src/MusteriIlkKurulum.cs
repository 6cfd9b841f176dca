/*
 * Shows a modal first-run dialog that collects company, contact, phone, e-mail and location. On
 * save it writes them as JSON, together with the device id and a 32-hex request id, encrypted for
 * the current user to a fixed file under local application data. Tamamla skips the dialog when a
 * valid registration already exists, unless it is called in correction mode. In that mode it
 * preloads the stored fields and keeps the old request id. The local functions MarkaEtiketi,
 * TamSatir and Alan capture the brand panel and the field grid, and Temizle and EpostaGecerli
 * clean and check input before anything is written.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace QUARITRO;
///<summary>
///Kayıt dışı ilk kurulum formu. Mevcut lisans ve deneme kurallarını değiştirmeden müşteri bilgilerini kaydeder.
///</summary>
internal static class MusteriIlkKurulum{
/// <summary>
/// MusteriKimligi builds this same path on its own, so changing one without the other leaves saved
/// records unread.
/// </summary>
static readonly string Dosya=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALNETEC","IMO_V3","Musteri","kayit.dat");
/// <summary>
/// Returns true when a registration already exists or the user saves, and false when the dialog is
/// cancelled or closed. hataliAlan is a JSON key such as "phone", whose box gets focus.
/// </summary>
internal static bool Tamamla(bool duzelt=false,string?hataliAlan=null){
if(!duzelt&&!string.IsNullOrEmpty(MusteriKimligi.KayitNo()))return true;
string?mevcutNo=null;
System.Text.Json.Nodes.JsonObject?mevcut=null;
if(duzelt){
try{
// Any read, decrypt or parse failure leaves mevcut null, so the form opens empty. mevcutNo is set
// only after a successful parse, and an empty KayitNo result becomes null, so a new id is made on
// save.
mevcut=System.Text.Json.Nodes.JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(Dosya),null,DataProtectionScope.CurrentUser))?.AsObject();
mevcutNo=MusteriKimligi.KayitNo();if(mevcutNo.Length==0)mevcutNo=null;
}catch(Exception ex)when(ex is(System.IO.IOException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or UnauthorizedAccessException)){mevcut=null;}
}
var navy=Color.FromArgb(18,39,68);var blue=Color.FromArgb(37,99,235);var gray=Color.FromArgb(91,107,128);
var f=new Form{Text="GALNETEC - İlk Kurulum",StartPosition=FormStartPosition.CenterScreen,ClientSize=new Size(900,610),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,AutoScaleMode=AutoScaleMode.Font,Font=new Font("Segoe UI",10F),BackColor=Color.White};
// Declared outside the try so the local functions below can capture them; both are assigned before
// any MarkaEtiketi, TamSatir or Alan call.
Panel brand;TableLayoutPanel izgara;
try{
// A fixed 250-pixel brand strip on the left, with the form grid taking the remaining width.
var duzen=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};
duzen.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,250F));
duzen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
brand=new Panel{Dock=DockStyle.Fill,BackColor=navy,Margin=Padding.Empty};
var logo=new PictureBox{Location=new Point(24,28),Size=new Size(76,76),SizeMode=PictureBoxSizeMode.Zoom};
// Image.FromStream ties the image to its stream, so it is copied into a standalone Bitmap before
// both are disposed.
using(var shared=typeof(MusteriIlkKurulum).Assembly.GetManifestResourceStream("GALNETEC.Brand.SB.jpg")){if(shared!=null){using var image=Image.FromStream(shared);logo.Image=new Bitmap(image);}}
// The copied bitmap is disposed with the PictureBox; without the resource the box is dropped and a
// text label stands in.
if(logo.Image!=null){brand.Controls.Add(logo);logo.Disposed+=(_,_)=>logo.Image?.Dispose();}
else{logo.Dispose();MarkaEtiketi("SB",28,76,32F,Color.White,FontStyle.Bold);}
MarkaEtiketi("GALNETEC",125,32,16F,Color.White,FontStyle.Bold);MarkaEtiketi("İMO PROJE V3.0",160,32,13F,Color.FromArgb(147,197,253),FontStyle.Bold);MarkaEtiketi("İLK KURULUM",240,28,10F,Color.FromArgb(147,197,253),FontStyle.Bold);
MarkaEtiketi("Müşteri bilgilerinizi tanımlayarak başlayın.",276,90,16F,Color.White);
MarkaEtiketi("TEKNİK DESTEK",485,24,9F,Color.FromArgb(147,197,253),FontStyle.Bold);MarkaEtiketi("0212 555 01 00\nwww.destek-merkezi.example",514,60,10F,Color.White);
duzen.Controls.Add(brand,0,0);
izgara=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=8,Padding=new Padding(30,24,30,20),Margin=Padding.Empty,BackColor=Color.White};
izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));izgara.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
// The four 78-pixel rows (rows 2 to 5, fields and device) fit the 25-pixel caption, the 39-pixel
// frame and the 8-pixel bottom margin that Alan builds.
foreach(var yukseklik in new[]{40,52,78,78,78,78,64,54})izgara.RowStyles.Add(new RowStyle(SizeType.Absolute,yukseklik));
TamSatir(new Label{Text="Müşteri bilgileri",Font=new Font("Segoe UI",23F,FontStyle.Bold),ForeColor=navy,Dock=DockStyle.Fill,Margin=Padding.Empty},0);
TamSatir(new Label{Text="Lisans ve teknik destek için iletişim bilgilerinizi giriniz.\nBilgiler internet bağlantısı olduğunda merkezi kayıt sistemine gönderilir.",ForeColor=gray,Dock=DockStyle.Fill,Margin=new Padding(0,4,0,0)},1);
var firma=Alan("Firma / Kurum *",2,0,150,"Firma veya kurum adı",true);
var kisi=Alan("Yetkili kişi *",3,0,120,"Adı soyadı");
var tel=Alan("Telefon *",3,1,30,"05XX XXX XX XX");
var mail=Alan("E-posta",4,0,254,"ornek@firma.com");
var yer=Alan("İl / İlçe",4,1,120,"İl / İlçe");
if(mevcut!=null){
	firma.Text=Deger("company");kisi.Text=Deger("contact");tel.Text=Deger("phone");mail.Text=Deger("email");yer.Text=Deger("location");
}
// Maps the saved JSON keys to their boxes, used both for hataliAlan focusing and for cleaning on
// save; the device box is left out.
var alanlar=new Dictionary<string,TextBox>{{"company",firma},{"contact",kisi},{"phone",tel},{"email",mail},{"location",yer}};
if(duzelt)f.Text="GALNETEC - Müşteri Bilgilerini Düzelt";
// If hataliAlan names no key, no field is focused, because the default focus handler is added only
// when hataliAlan is null.
f.Shown+=(_,_)=>{if(hataliAlan!=null&&alanlar.TryGetValue(hataliAlan,out var tb)){tb.Focus();tb.SelectAll();}};
// Display only: on save the device value is read again from Lisans.Cihaz(), not from this box.
var cihaz=Alan("Cihaz kimliği · Otomatik",5,0,128,"",true,true);cihaz.Text=Lisans.Cihaz();cihaz.Font=new Font("Consolas",9F);cihaz.TabStop=false;
TamSatir(new Label{Text="* Zorunlu alanlar. Müşteri kaydı lisans aktivasyonu değildir.\nMevcut deneme ve lisans kuralları değişmez.",Dock=DockStyle.Fill,ForeColor=gray,Margin=new Padding(0,4,0,0)},6);
var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Margin=Padding.Empty};
var save=new Button{Text="Kaydet ve Devam Et",Width=220,Height=42,BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",11F,FontStyle.Bold),Cursor=Cursors.Hand};save.FlatAppearance.BorderSize=0;
var cancel=new Button{Text="İptal",Width=100,Height=42,DialogResult=DialogResult.Cancel,BackColor=Color.White,ForeColor=navy,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};cancel.FlatAppearance.BorderColor=Color.FromArgb(211,220,232);
buttons.Controls.Add(save);buttons.Controls.Add(cancel);TamSatir(buttons,7);
// Enter triggers save; Esc or İptal closes with DialogResult.Cancel.
duzen.Controls.Add(izgara,1,0);f.Controls.Add(duzen);f.AcceptButton=save;f.CancelButton=cancel;
if(hataliAlan==null)f.Shown+=(_,_)=>firma.Focus();
save.Click+=(_,_)=>{
// Writes the cleaned text back into each box, so "Acme\r\nLtd" becomes "Acme Ltd" before
// validation.
foreach(var alan in alanlar.Values)alan.Text=Temizle(alan.Text);
// Returning without setting DialogResult keeps the dialog open.
if(string.IsNullOrWhiteSpace(firma.Text)||string.IsNullOrWhiteSpace(kisi.Text)||string.IsNullOrWhiteSpace(tel.Text)){MessageBox.Show(f,"Firma, yetkili kişi ve telefon zorunludur.");return;}
if(mail.Text.Length>0&&!EpostaGecerli(mail.Text)){MessageBox.Show(f,"Geçerli bir e-posta adresi giriniz (örnek: ad@firma.com). Alan adında (@ işaretinden sonra) Türkçe karakter kullanmayın.");mail.Focus();return;}
try{
// Correction keeps the earlier id; otherwise a GUID in "N" format gives 32 lowercase hex digits,
// the form KayitNo accepts.
var requestId=mevcutNo??Guid.NewGuid().ToString("N");
// Every save, corrections included, writes a fresh created time and sent=false.
var json=JsonSerializer.SerializeToUtf8Bytes(new{request_id=requestId,product="BO-000001",device=Lisans.Cihaz(),company=firma.Text.Trim(),contact=kisi.Text.Trim(),phone=tel.Text.Trim(),email=mail.Text.Trim(),location=yer.Text.Trim(),created=DateTimeOffset.UtcNow,sent=false});
Directory.CreateDirectory(Path.GetDirectoryName(Dosya)!);
// The data goes to a unique temp file first, and the move then replaces kayit.dat in one step. The
// finally removes the temp file if writing or moving failed.
var geçici=Dosya+"."+Guid.NewGuid().ToString("N")+".tmp";
try{
	File.WriteAllBytes(geçici,ProtectedData.Protect(json,null,DataProtectionScope.CurrentUser));
	File.Move(geçici,Dosya,true);
}finally{if(File.Exists(geçici))File.Delete(geçici);}
// Setting DialogResult closes the modal form with OK; an exception instead shows its message and
// leaves the form open.
f.DialogResult=DialogResult.OK;
}catch(Exception ex){MessageBox.Show(f,ex.Message,"Kayıt hatası");}
};
// Disposing the form disposes its child controls, which fires the logo image disposal hooked
// above.
return f.ShowDialog()==DialogResult.OK;}
finally{f.Dispose();}
// Gives "" when no record was loaded or the key is absent.
string Deger(string ad)=>mevcut?[ad]?.GetValue<string>()??"";
// Fixed x 24 and width 202 keep every brand label inside the 250-pixel strip.
Label MarkaEtiketi(string text,int y,int height,float size,Color color,FontStyle style=FontStyle.Regular){
var l=new Label{Text=text,Location=new Point(24,y),Size=new Size(202,height),Font=new Font("Segoe UI",size,style),ForeColor=color};
brand.Controls.Add(l);return l;
}
// Puts a control in column 0 of the row, spanning both columns.
void TamSatir(Control x,int row){izgara.Controls.Add(x,0,row);izgara.SetColumnSpan(x,2);}
// Builds a caption over a borderless TextBox in a framed panel and returns the TextBox. Narrow
// cells get an 8-pixel right gap, and wide ones span both columns without it.
TextBox Alan(string label,int row,int col,int max,string hint,bool wide=false,bool readOnly=false){
var box=new Panel{Dock=DockStyle.Fill,Margin=new Padding(0,0,wide?0:8,8)};
var cap=new Label{Text=label,Dock=DockStyle.Top,Height=25,ForeColor=navy,Font=new Font("Segoe UI",10F,FontStyle.Bold)};
var frame=new Panel{Dock=DockStyle.Bottom,Height=39,Padding=new Padding(10,8,10,5),BackColor=Color.FromArgb(245,248,252)};
var t=new TextBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,BackColor=frame.BackColor,ForeColor=navy,Font=new Font("Segoe UI",11F),MaxLength=max,PlaceholderText=hint,ReadOnly=readOnly};
// Paints the border by hand: blue while the TextBox has focus, light gray otherwise.
frame.Paint+=(_,e)=>{using var pen=new Pen(t.Focused?blue:Color.FromArgb(211,220,232));e.Graphics.DrawRectangle(pen,0,0,frame.Width-1,frame.Height-1);};
// Forces a repaint so the border colour follows focus.
t.Enter+=(_,_)=>frame.Invalidate();t.Leave+=(_,_)=>frame.Invalidate();
frame.Controls.Add(t);box.Controls.Add(frame);box.Controls.Add(cap);izgara.Controls.Add(box,col,row);
if(wide)izgara.SetColumnSpan(box,2);return t;
}
}
/// <summary>
/// Turns each run of control characters or Unicode line/paragraph separators into one space, then
/// trims.
/// </summary>
private static string Temizle(string metin)=>Regex.Replace(metin,@"[\p{Cc}\u2028\u2029]+"," ").Trim();
private static bool EpostaGecerli(string eposta)
=>eposta.Length<=254 && !eposta.Contains("..") && !eposta.StartsWith('.') && !eposta.Contains(".@")
 && System.Net.Mail.MailAddress.TryCreate(eposta,out var adres) && adres.Address==eposta
 && Regex.IsMatch(eposta,@"^[^\s@""(),:;<>\[\]\\]+@[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?)*\.[A-Za-z]{2,}$");
}
