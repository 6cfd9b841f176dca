// Test helpers: one STA thread runs all window code, and every form that opens while an action
// runs is handed to an answer function that reads it and closes it.
using System.Collections.Concurrent;
using System.Reflection;
using QUARITRO;
namespace QUARITRO.Tests;

static class Ui
{
    static readonly BlockingCollection<Action> Queue = new();
    static Thread thread;
    static int depth;
    static Ui()
    {
        thread = new Thread(() => { foreach (var action in Queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    // Runs act on the UI thread. Each new modal form is passed to answer once it is visible; answer acts
    // on it (clicks, types, closes). The texts of all forms seen are returned.
    public static List<string> Run(Action act, Action<Form> answer, int timeoutSeconds = 60)
    {
        var seen = new List<string>();
        Exception error = null;
        using var done = new ManualResetEventSlim();
        Action body = () =>
        {
            var handled = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            int level = ++depth;
            timer.Tick += (_, _) =>
            {
                if (level != depth) return;
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (handled.Contains(f) || !f.Visible || !f.Modal && f is not Form1) continue;
                    handled.Add(f);
                    seen.Add(Text(f));
                    // Answered from the message loop, not inside the tick, so that a message the
                    // answer opens gets its own tick.
                    f.BeginInvoke(new Action(() => { try { answer(f); } catch (Exception ex) { error ??= ex; f.Close(); } }));
                }
            };
            timer.Start();
            try { act(); } catch (Exception ex) { error ??= ex; }
            finally { depth--; timer.Dispose(); done.Set(); }
        };
        if (Thread.CurrentThread == thread) body(); else Queue.Add(body);
        if (!done.Wait(TimeSpan.FromSeconds(timeoutSeconds))) throw new TimeoutException("UI action did not end: " + string.Join(" | ", seen));
        if (error != null) throw new Exception("UI action failed; seen: " + string.Join(" | ", seen), error);
        return seen;
    }

    public static void Do(Action act) => Run(act, f => f.Close());

    // Mono's MessageBox draws its text, which is held in a field of its own.
    public static string Text(Control c) => c.Text + " " + c.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(c)
        + string.Join(" ", c.Controls.Cast<Control>().Select(Text));

    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    public static T Find<T>(Control c, Func<T, bool> match = null) where T : Control =>
        All(c).OfType<T>().First(x => match == null || match(x));

    public static void Click(Control c, string text) => Find<Button>(c, b => b.Text == text).PerformClick();

    // Runs then once the form no longer shows the busy text (an awaited server reply has come).
    public static void Bekle(Form f, string busy, Action then)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) => { if (!Text(f).Contains(busy)) { timer.Dispose(); then(); } };
        timer.Start();
    }

    // Fills the first-run customer form and saves it.
    public static void Doldur(Form f, string firma, string kisi, string tel, string mail)
    {
        var boxes = All(f).OfType<TextBox>().ToList();
        boxes[0].Text = firma; boxes[1].Text = kisi; boxes[2].Text = tel; boxes[3].Text = mail; boxes[4].Text = "Ankara";
        Click(f, "Kaydet ve Devam Et");
    }

    // Closes a message with the given answer (OK for plain messages).
    public static void Answer(Form f, DialogResult r) { f.DialogResult = r; f.Close(); }
}

// A fresh working database from the shipped starting data, with one region as the first-time
// setup leaves it.
static class Veri
{
    // The customer record that the first-run form saves.
    // The state file of the server stand-ins that the tests run against.
    public static readonly string SunucuDurumu = Environment.GetEnvironmentVariable("SUNUCU_DURUM");

    public static readonly string MusteriKaydi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALNETEC", "IMO_V3", "Musteri", "kayit.dat");

    public static void Sifirla(bool bolge = true)
    {
        foreach (var f in new[] { Veritabani.DosyaYolu, Veritabani.DosyaYolu + "-wal", Veritabani.DosyaYolu + "-shm" })
            if (File.Exists(f)) File.Delete(f);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Veritabani.SemaKontrolunuYenile();
        if (bolge) Calistir("INSERT INTO Bolge(Ad,K1,K2,K3,K4,K5) VALUES('TEST',1,1,1.1,1,1); UPDATE Ayar SET Bolge='TEST' WHERE Id=1");
    }

    public static object Calistir(string sql)
    {
        using var c = Veritabani.BaglantiAc();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
