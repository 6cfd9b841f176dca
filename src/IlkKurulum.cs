/*
 * Runs the first-time region setup that must succeed before the program is used, returning false
 * to stop. Tamamla chooses between a local path and a central one. The central path fetches
 * settings on a worker thread while blocking, offering retry, local fallback or exit on failure.
 * It then shows the region named in settings row 1 for confirmation or editing, and marks central
 * setup finished only after that dialog is accepted. The local path creates a single region row
 * with one coefficient per building class when none exists and points settings row 1 at it.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
namespace QUARITRO;

internal static class IlkKurulum
{
    internal static bool Tamamla()
    {
        using (Veritabani.BaglantiAc()) { }
        // An offline local licence, or no pending central setup, sends control straight to the
        // local path.
        if (Program.YerelLisanslaCevrimdisi() || !Veritabani.MerkeziIlkKurulumBekliyor) return YerelKurulum();
        // When starting the central attempt returns false, central settings are fetched again only
        // if the user answers Yes (No is the default); otherwise local setup runs.
        if (!Veritabani.MerkeziIlkKurulumDenemesiniBaslat() && MessageBox.Show("Merkezi ayarları yeniden almak ister misiniz? Bu işlem yerel ayarları değiştirebilir.", "İlk kurulum ayarları", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return YerelKurulum();
        while (true)
        {
            // GetResult blocks until the fetch ends and rethrows its original exception rather
            // than an AggregateException, so the message shown below is the real cause.
            try { Task.Run(MerkeziAyarAktarimi.IlkKurulumAyarlariniAlAsync).GetAwaiter().GetResult(); break; }
            catch (Exception ex)
            {
                var result = MessageBox.Show("Merkezi ayarlar alınamadı.\n" + ex.Message + "\n\nEvet: Tekrar dene\nHayır: Yerel ayarlarla devam et\nİptal: Programı kapat", "İlk kurulum ayarları", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Yes) continue;
                // No falls back to local setup and returns its result; Cancel returns false.
                return result == DialogResult.No && YerelKurulum();
            }
        }
        // Closing this dialog without accepting leaves central setup pending, because the
        // completion call below is skipped.
        if (!MerkeziBolgeyiOnayla()) return false;
        Veritabani.MerkeziIlkKurulumTamamla();
        return true;
    }

    /// <summary>
    /// Loads the region named in settings row 1 with one column per building class, lets the user
    /// rename it or edit its coefficients, and returns true on either save or keep.
    /// </summary>
    private static bool MerkeziBolgeyiOnayla()
    {
        using var db = Veritabani.BaglantiAc();
        var fields = new List<string>(); var values = new List<decimal>();
        string originalName;
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT Id FROM Sinif ORDER BY Id";
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var id = r.GetInt32(0);
                    // Ids are concatenated into column names K1..K100, so anything outside that
                    // range is rejected before any SQL is built.
                    if (id is < 1 or > 100) throw new InvalidOperationException("Yapı sınıfı geçersiz.");
                    fields.Add("K" + id);
                }
            }
            cmd.CommandText = "SELECT b.Ad," + string.Join(",", fields) + " FROM Bolge b JOIN Ayar a ON a.Bolge=b.Ad WHERE a.Id=1";
            using var rr = cmd.ExecuteReader();
            if (!rr.Read()) throw new InvalidOperationException("Merkezi varsayılan bölge bulunamadı.");
            originalName = rr.GetString(0);
            // Column i+1 of the reader matches fields[i], so values stay in the same order as the
            // class ids.
            for (int i = 0; i < fields.Count; i++) values.Add(Convert.ToDecimal(rr.GetValue(i + 1), System.Globalization.CultureInfo.InvariantCulture));
        }
        using var dialog = new Form { Text = "İlk Kurulum – Bölge Adı ve Bölge Katsayıları", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(600, 420), MinimumSize = new Size(520, 380), Font = new Font("Segoe UI", 11), BackColor = Color.White, MaximizeBox = false, MinimizeBox = false };
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 105, Padding = new Padding(12), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var name = new TextBox { Text = originalName, Width = 450, MaxLength = 250 };
        top.Controls.Add(new Label { Text = "Merkezden alınan bölge ayarlarını kontrol edin.", AutoSize = true });
        top.Controls.Add(new Label { Text = "Bölge adı", AutoSize = true });
        top.Controls.Add(name);
        var grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
        grid.WrapContents = true;
        var inputs = new List<NumericUpDown>();
        for (int i = 0; i < fields.Count; i++)
        {
            var panel = new Panel { Width = 126, Height = 65 };
            panel.Controls.Add(new Label { Text = fields[i], AutoSize = true });
            var box = new NumericUpDown { DecimalPlaces = 8, Maximum = 1000000000000M, Increment = .01M, Value = values[i], Minimum = .00000001M, Width = 120, Location = new Point(0, 26) };
            panel.Controls.Add(box); grid.Controls.Add(panel); inputs.Add(box);
        }
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
        var save = new Button { Text = "Kaydet ve devam et", AutoSize = true, Height = 38 };
        // Keep closes the dialog with OK without writing anything, accepting the central values as
        // they are.
        var keep = new Button { Text = "Mevcut ayarlarla devam et", AutoSize = true, Height = 38, DialogResult = DialogResult.OK };
        save.Click += (_, _) => {
            var region = name.Text.Trim();
            if (region.Length == 0) { MessageBox.Show(dialog, "Bölge adı zorunludur."); return; }
            try {
                using var tx = db.BeginTransaction();
                using var command = db.CreateCommand(); command.Transaction = tx;
                command.Parameters.AddWithValue("$ad", region);
                for (int i = 0; i < inputs.Count; i++) command.Parameters.AddWithValue("$k" + i, (double)inputs[i].Value);
                var columns = string.Join(",", fields); var parameters = string.Join(",", Enumerable.Range(0, fields.Count).Select(i => "$k" + i));
                // An unchanged name updates the existing row in place; a new name inserts a
                // separate row and leaves the original untouched, e.g. renaming A to B adds B and
                // settings then point to B.
                command.CommandText = string.Equals(originalName, region, StringComparison.Ordinal) ? "UPDATE Bolge SET " + string.Join(",", fields.Select((field, i) => field + "=$k" + i)) + " WHERE Ad=$ad" : "INSERT INTO Bolge(Ad," + columns + ") VALUES($ad," + parameters + ")";
                // Anything other than exactly one affected row throws, and disposing the
                // uncommitted transaction discards the write.
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Bölge kaydı güncellenemedi.");
                command.Parameters.Clear(); command.CommandText = "UPDATE Ayar SET Bolge=$ad WHERE Id=1"; command.Parameters.AddWithValue("$ad", region);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Genel ayar bulunamadı.");
                // Assigning DialogResult closes the modal dialog; on failure the catch shows the
                // message and the dialog stays open for another try.
                tx.Commit(); dialog.DialogResult = DialogResult.OK; }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Bölge kaydı"); } };
        actions.Controls.Add(save); actions.Controls.Add(keep);
        dialog.Controls.Add(grid); dialog.Controls.Add(actions); dialog.Controls.Add(top);
        // Closing with the window button gives Cancel, which returns false.
        return dialog.ShowDialog() == DialogResult.OK;
    }

    /// <summary>
    /// Returns true without any UI when a region row already exists; otherwise asks for a region
    /// name and one coefficient per class id and saves them in one transaction.
    /// </summary>
    private static bool YerelKurulum()
    {
        using var c = Veritabani.BaglantiAc();
        using var check = c.CreateCommand(); check.CommandText = "SELECT COUNT(*) FROM Bolge";
        if (Convert.ToInt64(check.ExecuteScalar()) > 0) return true;
        var ids = new List<int>(); check.CommandText = "SELECT Id FROM Sinif ORDER BY Id";
        using (var r = check.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt32(0));
        // Each id becomes a column name, so an empty list or an id outside 1..100 stops setup.
        if (ids.Count == 0 || ids.Any(i => i is < 1 or > 100)) throw new InvalidOperationException("Yapı sınıfları geçersiz.");
        using var dialog = new Form { Text = "GALNETEC - İlk Kurulum Ayarları", StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(560, 430), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 11), AutoScaleMode = AutoScaleMode.Font, BackColor = Color.White };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(20) };
        // Four fixed rows for title, text, label and name box come first, then the stretching row
        // for the coefficient grid, then the VAT label and button rows, matching the row indices
        // used below.
        foreach (int h in new[] { 42, 55, 25, 36 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.Controls.Add(new Label { Text = "İlk Kurulum Ayarları", Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = Color.FromArgb(20, 38, 62), Dock = DockStyle.Fill }, 0, 0);
        layout.Controls.Add(new Label { Text = "Programı kullanmaya başlamadan önce bölge bilgilerinizi tanımlayınız.", Dock = DockStyle.Fill }, 0, 1);
        layout.Controls.Add(new Label { Text = "Bölge adı", Dock = DockStyle.Fill }, 0, 2);
        var name = new TextBox { Dock = DockStyle.Fill, MaxLength = 120, PlaceholderText = "Örn. ALANYA 2026" };
        layout.Controls.Add(name, 0, 3);
        var grid = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true };
        var inputs = new Dictionary<int, NumericUpDown>();
        foreach (var id in ids)
        {
            var p = new Panel { Width = 94, Height = 65 }; p.Controls.Add(new Label { Text = "K" + id, AutoSize = true, Location = new Point(0,0) });
            // Starting at 1 with a minimum above zero keeps every coefficient positive, as Hesapla
            // requires bol > 0.
            var n = new NumericUpDown { DecimalPlaces = 4, Minimum = .0001M, Maximum = 1000000M, Value = 1, Increment = .1M, Width = 90, Location = new Point(0,26) };
            inputs.Add(id, n); p.Controls.Add(n); grid.Controls.Add(p);
        }
        layout.Controls.Add(grid, 0, 4);
        layout.Controls.Add(new Label { Text = "Varsayılan KDV: %20", Dock = DockStyle.Fill }, 0, 5);
        var save = new Button { Text = "KAYDET VE BAŞLA", Dock = DockStyle.Fill, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        layout.Controls.Add(save, 0, 6);
        dialog.Controls.Add(layout);
        // Enter in the dialog triggers save.
        dialog.AcceptButton = save;
        save.Click += (_, _) => {
            var region = name.Text.Trim(); if (string.IsNullOrWhiteSpace(region)) { MessageBox.Show(dialog, "Bölge adı zorunludur."); name.Focus(); return; }
            try { using var tx = c.BeginTransaction();
                using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "SELECT COUNT(*) FROM Bolge";
                // The count is repeated inside the transaction so a region created by another
                // session after the first check aborts the insert instead of adding a second row.
                if (Convert.ToInt64(cmd.ExecuteScalar()) != 0) throw new InvalidOperationException("Bölge başka bir oturumda oluşturuldu. Programı yeniden açınız.");
                // Parameter names carry the class id ($k3 for K3), not the position, so each value
                // reaches its own column.
                cmd.CommandText = "INSERT INTO Bolge(Ad," + string.Join(",", ids.Select(i => "K" + i)) + ") VALUES($ad," + string.Join(",", ids.Select(i => "$k" + i)) + ")";
                cmd.Parameters.AddWithValue("$ad", region); foreach (var id in ids) cmd.Parameters.AddWithValue("$k" + id, (double)inputs[id].Value);
                cmd.ExecuteNonQuery(); cmd.Parameters.Clear(); cmd.CommandText = "UPDATE Ayar SET Bolge=$ad WHERE Id=1"; cmd.Parameters.AddWithValue("$ad", region);
                if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Ayar kaydı bulunamadı.");
                tx.Commit(); dialog.DialogResult = DialogResult.OK; dialog.Close(); }
            catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Kayıt hatası"); }
        };
        // Closing without saving returns false.
        return dialog.ShowDialog() == DialogResult.OK;
    }
}
