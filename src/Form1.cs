using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace QUARITRO;

public partial class Form1 : Form
{
    private readonly Panel body = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Label heading = new()
        { Dock = DockStyle.Top, Height = 65, Font = new("Segoe UI", 22, FontStyle.Bold) };

    private readonly Color navy = Color.FromArgb(20, 38, 62);
    private readonly Color blue = Color.FromArgb(37, 99, 235);
    private readonly string[] titles =
    [
        "Proje Hesaplama", "Bölge Katsayıları", "Proje Üretim Süre Oranları", "Yapı Sınıfları", "Yapı Grupları",
        "Birim Maliyetler", "Hizmet Bölümleri", "Proje Yineleme Katsayıları", "Ayarlar", "Referans Fiyat Listesi", "Yetkili Girişi"
    ];
    private readonly string[] tables = ["", "Bolge", "Oran", "Sinif", "Grup", "Maliyet", "Hizmet", "Yineleme", "Ayar"];
    private readonly Panel status = new()
        { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.FromArgb(225, 235, 246) };
    private readonly Label statusRegion = new()
        { TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    private readonly Label statusLicense = new()
        { TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
    private readonly Label statusDate = new()
        { TextAlign = ContentAlignment.MiddleRight, UseMnemonic = false };
    private Func<bool>? pendingNavigation;
    private const string AppTitle = "GALNETEC - İMO PROJE V3.0 | İnşaat Mühendisliği Proje Hesaplama Sistemi";

    // Resource streams are owned only by this helper; callers receive a detached image.
    private static Image BrandImage(string name)
    {
        using Stream stream = typeof(Form1).Assembly.GetManifestResourceStream("GALNETEC.Brand." + name)
            ?? throw new InvalidOperationException("Görsel bulunamadı: " + name);
        using Image loaded = Image.FromStream(stream);
        return new Bitmap(loaded);
    }

    internal void UpdateStatus()
    {
        var settings = Read("SELECT * FROM Ayar WHERE Id=1");
        statusRegion.Text = "Bölge: " + (settings.Rows.Count > 0
            ? Convert.ToString(settings.Rows[0]["Bolge"]) : "—");
        var licence = Lisans.Kontrol();
        statusLicense.Text = licence.ok
            ? $"Lisans: {licence.days} gün kaldı"
            : "Lisans: Geçersiz";
        statusDate.Text = "Tarih: " + DateTime.Now.ToString("dd.MM.yyyy");
        if (aboutOwner is { IsDisposed: false }) aboutOwner.Text = "Lisans sahibi: " + Lisans.LisansSahibi();
        if (aboutLicense is { IsDisposed: false }) aboutLicense.Text = licence.message;
    }

    private void Home()
    {
        PictureBox picture = new()
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = navy,
            Image = BrandImage("Welcome.jpg")
        };
        picture.Disposed += (_, _) => { picture.Image?.Dispose(); };
        body.Controls.Add(picture);
    }

    private Button NavButton(string text)
    {
        Button button = Button(text);
        button.Width = 250;
        button.Height = 40;
        button.Font = new Font("Segoe UI", 11, FontStyle.Regular);
        button.AutoEllipsis = true;
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.Padding = new Padding(8, 0, 0, 0);
        button.Margin = new Padding(0, 2, 0, 2);
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(20, 75, 158);
        return button;
    }

    public Form1()
    {
        InitializeComponent();
        Text = AppTitle;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new(1000, 650);
        Font = new Font("Segoe UI", 11);
        BackColor = Color.FromArgb(241, 245, 249);

        var menu = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = navy,
            Padding = new Padding(8)
        };
        using (var icon = typeof(Form1).Assembly.GetManifestResourceStream("GALNETEC.Brand.SB.ico"))
        {
            if (icon != null) using (Icon loaded = new(icon)) Icon = (Icon)loaded.Clone();
        }

        var sidebarBrand = new Panel { Size = new(250, 86), Margin = new Padding(0, 0, 0, 8) };
        var logo = new PictureBox
        {
            Location = new Point(0, 8),
            Size = new(65, 65),
            SizeMode = PictureBoxSizeMode.StretchImage,
            Image = BrandImage("SB.jpg"),
            Cursor = Cursors.Hand
        };
        logo.Disposed += (_, _) => { logo.Image?.Dispose(); };
        logo.Click += (_, _) => OpenPage(-1);
        sidebarBrand.Controls.Add(logo);
        var brandText = new Label
        {
            Text = "GALNETEC\nİMO PROJE V3.0",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            Location = new Point(72, 15),
            Size = new Size(178, 62),
            Cursor = Cursors.Hand
        };
        brandText.Click += (_, _) => OpenPage(-1);
        sidebarBrand.Controls.Add(brandText);
        menu.Controls.Add(sidebarBrand);

        Button home = NavButton("⌂   Ana Sayfa");
        home.Click += (_, _) => OpenPage();
        navButtons[-1] = home;
        menu.Controls.Add(home);
        string[] icons = ["▦", "◇", "◷", "▥", "▤", "₺", "▣", "↻", "⚙", "≡", "♙"];
        for (int i = 0; i < titles.Length - 1; i++)
        {
            int index = i;
            Button item = NavButton(icons[i] + "   " + titles[i]);
            item.Click += (_, _) => OpenPage(index);
            navButtons[i] = item;
            menu.Controls.Add(item);
        }
        Button licence = NavButton("⚿   Lisans İşlemleri");
        licence.Click += (_, _) =>
        {
            using LisansEkrani form = new() { Icon = Icon };
            if (form.ShowDialog(this) == DialogResult.OK && currentPage == 12) OpenPage(12);
            else UpdateStatus();
        };
        menu.Controls.Add(licence);
        Button backup = NavButton("▣   Yedekleme İşlemleri");
        backup.Click += (_, _) => OpenPage(11);
        navButtons[11] = backup;
        menu.Controls.Add(backup);
        Button about = NavButton("ⓘ   Hakkında ve Teknik Destek");
        about.Click += (_, _) => OpenPage(12);
        navButtons[12] = about;
        menu.Controls.Add(about);
        void FitMenu()
        {
            int width = Math.Max(100, menu.ClientSize.Width
                - menu.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
            foreach (Control control in menu.Controls) if (control.Width != width) control.Width = width;
            brandText.Width = Math.Max(80, width - brandText.Left);
        }
        menu.SizeChanged += (_, _) => FitMenu();

        Panel sidebar = new() { Dock = DockStyle.Left, Width = 310, BackColor = navy };
        Panel footerBottom = new() { Dock = DockStyle.Bottom, Height = 124, Padding = new Padding(8) };
        Button close = Button("Programı Kapat");
        close.Dock = DockStyle.Bottom;
        close.Height = 40; close.Font = new Font("Segoe UI", 11, FontStyle.Regular); close.BackColor = Color.FromArgb(185, 28, 28);
        close.Click += (_, _) =>
        {
            if (ModernMesaj.Show(this, "Programı kapatmak istiyor musunuz?", "Programı Kapat",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                == DialogResult.Yes) Close();
        };

        adminFooterStatus.Dock = DockStyle.Fill;
        adminFooterStatus.TextAlign = ContentAlignment.MiddleCenter;
        adminFooterStatus.Font = new Font("Segoe UI", 9);

        adminFooterButton.Dock = DockStyle.Top;
        adminFooterButton.Height = 40;
        adminFooterButton.Font = new Font("Segoe UI", 11, FontStyle.Regular);
        adminFooterButton.FlatStyle = FlatStyle.Flat;
        adminFooterButton.FlatAppearance.BorderSize = 0;
        adminFooterButton.ForeColor = Color.White;
        adminFooterButton.Cursor = Cursors.Hand;
        adminFooterButton.Click += (_, _) =>
        {
            if (yetkili) AdminLogout();
            else YetkiliEkrani();
        };

        footerBottom.Controls.Add(adminFooterStatus);
        footerBottom.Controls.Add(adminFooterButton);
        footerBottom.Controls.Add(close);
        UpdateAdminFooter();
        sidebar.Controls.Add(menu);
        sidebar.Controls.Add(footerBottom);

        Panel right = new() { Dock = DockStyle.Fill };
        status.Height = Math.Max(38, Font.Height + 14);
        var statusLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(12, 0, 12, 0),
            Margin = Padding.Empty,
            BackColor = status.BackColor
        };
        statusLayout.ColumnStyles.Add(new(SizeType.Percent, 30));
        statusLayout.ColumnStyles.Add(new(SizeType.Percent, 40));
        statusLayout.ColumnStyles.Add(new(SizeType.Percent, 30));
        statusLayout.RowStyles.Add(new(SizeType.Percent, 100));
        foreach (Label label in new[] { statusRegion, statusLicense, statusDate })
        {
            label.Dock = DockStyle.Fill;
            label.Margin = Padding.Empty;
            label.AutoEllipsis = true;
        }
        statusLayout.Controls.Add(statusRegion, 0, 0);
        statusLayout.Controls.Add(statusLicense, 1, 0);
        statusLayout.Controls.Add(statusDate, 2, 0);
        status.Controls.Add(statusLayout);
        var contentLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        contentLayout.ColumnStyles.Add(new(SizeType.Percent, 100));
        contentLayout.RowStyles.Add(new(SizeType.Absolute, 65));
        contentLayout.RowStyles.Add(new(SizeType.Percent, 100));
        contentLayout.RowStyles.Add(new(SizeType.Absolute, 38));
        heading.Dock = DockStyle.Fill;
        heading.Margin = Padding.Empty;
        body.Margin = Padding.Empty;
        status.Dock = DockStyle.Fill;
        status.Margin = Padding.Empty;
        contentLayout.Controls.Add(heading, 0, 0);
        contentLayout.Controls.Add(body, 0, 1);
        contentLayout.Controls.Add(status, 0, 2);
        heading.VisibleChanged += (_, _) => contentLayout.RowStyles[0].Height = heading.Visible ? 65 : 0;
        right.Controls.Add(contentLayout);

        Controls.Add(right);
        Controls.Add(sidebar);
        KeyPreview = true;
        TextChanged += (_, _) =>
        {
            if (Text == AppTitle) return;
            if (Text.StartsWith(AppTitle + " | ", StringComparison.Ordinal))
            {
                Text = AppTitle;
                UpdateStatus();
            }
        };
        FitMenu();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode is >= Keys.F1 and <= Keys.F9)
            {
                OpenPage((int)e.KeyCode - (int)Keys.F1 + 1);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F11)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (yetkili) AdminLogout();
                else YetkiliEkrani();
            }
        };
        FormClosing += (_, e) =>
        {
            if (pendingNavigation != null && !pendingNavigation())
                e.Cancel = true;
        };
        Shown += (_, _) => { OpenPage(); MerkeziAyarIstegi.Baslat(this); };
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && Enabled && ActiveForm == this)
        {
            if (currentPage >= 0) OpenPage();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private Button Button(string text) => new()
    {
        Text = text,
        BackColor = blue,
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Height = 42,
        Width = 150,
        Cursor = Cursors.Hand
    };

    private static DataTable Read(string sql)
    {
        using var connection = Veritabani.BaglantiAc();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var table = new DataTable();
        table.Load(reader);
        return table;
    }

    private readonly Dictionary<int, Button> navButtons = new();
    private int currentPage = -1;
    private readonly Button adminFooterButton = new();
    private readonly Label adminFooterStatus = new();
    private Label? aboutOwner;
    private Label? aboutLicense;
    private bool yetkili;

    private void OpenPage(int i = -1)
    {
        if (i == 0 && currentPage == 0) return;
        if (i == 10)
        {
            if (yetkili) AdminLogout();
            else YetkiliEkrani();
            return;
        }
        try
        {
            if (pendingNavigation != null && !pendingNavigation()) return;
            pendingNavigation = null;
            currentPage = i;
            while (body.Controls.Count > 0) body.Controls[0].Dispose();
            heading.Visible = i >= 0;
            if (heading.Parent is TableLayoutPanel layout) layout.RowStyles[0].Height = i >= 0 ? 65 : 0;
            body.AutoScrollPosition = Point.Empty;
            body.AutoScrollMinSize = Size.Empty;
            // Full-height pages control their own scrolling. Short main/tax pages
            // stay fixed at the dialog's natural size.
            body.AutoScroll = i > 0;
            foreach (var page in navButtons)
            {
                page.Value.BackColor = page.Key == i ? Color.FromArgb(105, 195, 242) : Color.FromArgb(20, 75, 158);
                page.Value.ForeColor = page.Key == i ? navy : Color.White;
            }
            UpdateStatus();
            if (i < 0) Home();
            else
            {
            heading.Text = "   " + (i == 12 ? "Hakkında ve Teknik Destek"
                : i == 11 ? "Yedekleme ve Geri Yükleme" : titles[i]);
                if (i == 0) Project();
                else if (i == 9) ReferansEkrani();
                else if (i == 11) YedeklemeEkrani();
                else if (i == 12) HakkindaEkrani();
                else EditTable(tables[i]);
            }
        }
        catch (Exception ex)
        {
            ModernMesaj.Show(ex.Message);
        }
    }

    private void EditTable(string table)
    {
        var data = Read("SELECT * FROM " + table +
            (table == "Maliyet" ? " ORDER BY Sinif,Grup" : table == "Sinif" ? " ORDER BY Id" : table == "Grup" ? " ORDER BY Ad" : ""));
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false
        };

        if (table == "Ayar")
        {
            grid.AutoGenerateColumns = false;
            grid.Columns.Clear();
            foreach (DataColumn column in data.Columns)
            {
                if (column.ColumnName == "Bolge")
                {
                    grid.Columns.Add(new DataGridViewComboBoxColumn
                    {
                        Name = "Bolge",
                        HeaderText = "Bölge",
                        DataPropertyName = "Bolge",
                        DataSource = Read("SELECT Ad FROM Bolge ORDER BY Ad"),
                        DisplayMember = "Ad",
                        ValueMember = "Ad",
                        FlatStyle = FlatStyle.Standard,
                        MinimumWidth = 150
                    });
                }
                else if (column.ColumnName == "Hizmet")
                {
                    grid.Columns.Add(new DataGridViewComboBoxColumn
                    {
                        Name = "Hizmet",
                        HeaderText = "Hizmet Bölümü",
                        DataPropertyName = "Hizmet",
                        DataSource = Read("SELECT Ad FROM Hizmet ORDER BY Ad"),
                        DisplayMember = "Ad",
                        ValueMember = "Ad",
                        DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                        FlatStyle = FlatStyle.Standard,
                        FillWeight = 260,
                        MinimumWidth = 240,
                        DropDownWidth = 480
                    });
                }
                else if (column.ColumnName == "VarsayilanGrup")
                {
                    // Settings may reference any saved yapı grubu. A neutral value
                    // represents "not selected" instead of blocking the whole table.
                    DataTable options = Read("SELECT Sinif || Grup AS Kod, Tutar FROM Maliyet ORDER BY Sinif,Grup");
                    if (options.Rows.Count == 0) options.Rows.Add("");
                    grid.Columns.Add(new DataGridViewComboBoxColumn
                    {
                        Name = "VarsayilanGrup",
                        HeaderText = "Varsayılan Yapı Sınıfı / Grubu",
                        DataPropertyName = "VarsayilanGrup",
                        DataSource = options,
                        DisplayMember = "Kod",
                        ValueMember = "Kod",
                        FlatStyle = FlatStyle.Standard,
                        DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                        MinimumWidth = 220,
                        FillWeight = 180
                    });
                }
                else if (column.ColumnName == "Sinif")
                {
                    grid.Columns.Add(new DataGridViewComboBoxColumn
                    {
                        Name = "Sinif",
                        HeaderText = "Hesaplanacak Yapı Sınıfı",
                        DataPropertyName = "Sinif",
                        DataSource = Read("SELECT Id, Ad FROM Sinif ORDER BY Id"),
                        DisplayMember = "Ad",
                        ValueMember = "Id",
                        DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                        FlatStyle = FlatStyle.Standard,
                        FillWeight = 240,
                        MinimumWidth = 220
                    });
                }
                else
                {
                    grid.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = column.ColumnName,
                        HeaderText = column.ColumnName,
                        DataPropertyName = column.ColumnName
                    });
                }
            }
            grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
        }
        grid.DataSource = data;
        if (table == "Ayar")
        {
            // Keep the original column definitions intact; only move the default
            // class/group selector beside the class selector.
            grid.Columns["VarsayilanGrup"].DisplayIndex = grid.Columns["Sinif"].DisplayIndex + 1;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        }
        grid.ReadOnly = !yetkili;
        int keys = table == "Maliyet" ? 2 : 1;
        void LockKeys()
        {
            for (int i = 0; i < keys && i < grid.Columns.Count; i++)
                grid.Columns[i].ReadOnly = true;
        }
        grid.DataBindingComplete += (_, _) => LockKeys();
        // Pending cell and row edits reach the table before it is changed, saved or left; an edit
        // that the grid or the table refuses stops the action.
        bool VerileriHazirla()
        {
            try
            {
                if (!grid.EndEdit()) return false;
                BindingContext[data].EndCurrentEdit();
                return true;
            }
            catch (Exception ex)
            {
                ModernMesaj.Show(ex.Message);
                return false;
            }
        }

        bool SaveGrid()
        {
            if (!yetkili)
                return false;
            try
            {
                if (!VerileriHazirla()) return false;
                using var connection = Veritabani.BaglantiAc();
                using var transaction = connection.BeginTransaction();
                foreach (DataRow row in data.Rows)
                {
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;

                    if (table == "Sinif" || table == "Grup")
                    {
                        bool isType = table == "Sinif";
                        if (row.RowState == DataRowState.Deleted)
                        {
                            if (isType)
                            {
                                command.CommandText = "DELETE FROM Sinif WHERE Id=$id AND Id NOT IN (SELECT Sinif FROM Ayar)";
                                command.Parameters.AddWithValue("$id", row["Id", DataRowVersion.Original]);
                            }
                            else
                            {
                                command.CommandText = "DELETE FROM Grup WHERE Ad=$id AND (SELECT COUNT(*) FROM Grup)>1";
                                command.Parameters.AddWithValue("$id", row["Ad", DataRowVersion.Original]);
                            }
                            if (command.ExecuteNonQuery() != 1)
                                throw new("Aktif yapı türü veya son grup silinemez.");
                            if (!isType)
                            {
                                command.CommandText = "DELETE FROM Maliyet WHERE Grup=$id";
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                // Remove the factor column and the type's whole matrix
                                // together. Otherwise a later class reusing the same id
                                // could inherit unrelated ratios or costs.
                                int classId = Convert.ToInt32(row["Id", DataRowVersion.Original]);
                                command.CommandText = "DELETE FROM Maliyet WHERE Sinif=$id; DELETE FROM MaliyetSinif WHERE Id=$id";
                                command.ExecuteNonQuery();
                                if (classId is >= 1 and <= 100)
                                {
                                    command.CommandText = $"ALTER TABLE Bolge DROP COLUMN K{classId}; ALTER TABLE Oran DROP COLUMN K{classId}";
                                    command.ExecuteNonQuery();
                                }
                            }
                            continue;
                        }

                        if (isType)
                        {
                            if (string.IsNullOrWhiteSpace(Convert.ToString(row["Ad"]))
                                || !decimal.TryParse(Convert.ToString(row["Katsayi"]), out decimal factor)
                                || factor <= 0)
                                throw new("Ad ve pozitif katsayı giriniz.");
                            string typeName = Convert.ToString(row["Ad"])!.Trim();
                            if (data.Select().Count(other => string.Equals(Convert.ToString(other["Ad"])!.Trim(), typeName,
                                    StringComparison.OrdinalIgnoreCase)) > 1)
                                throw new("Yapı türü adı tekrarlanamaz.");
                        }

                        if (row.RowState == DataRowState.Added)
                        {
                            command.CommandText = isType
                                ? "INSERT INTO Sinif(Id,Ad,Katsayi) VALUES($id,$ad,$k)"
                                : "INSERT INTO Grup(Ad) VALUES($ad)";
                            if (isType)
                            {
                                command.Parameters.AddWithValue("$id", row["Id"]);
                                command.Parameters.AddWithValue("$k", row["Katsayi"]);
                            }
                            command.Parameters.AddWithValue("$ad", row["Ad"]);
                            command.ExecuteNonQuery();
                            if (!isType)
                            {
                                command.CommandText = "INSERT INTO Maliyet(Sinif,Grup,Tutar) SELECT Id,$ad,NULL FROM Sinif";
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                int classId = Convert.ToInt32(row["Id"]);
                                if (classId is < 1 or > 100)
                                    throw new("Geçersiz sınıf numarası.");
                                // Add the factor column and price matrix together;
                                // new factors deliberately start blank.
                                command.CommandText = $"ALTER TABLE Bolge ADD COLUMN K{classId} REAL; ALTER TABLE Oran ADD COLUMN K{classId} REAL; INSERT INTO MaliyetSinif VALUES({classId}); INSERT INTO Maliyet(Sinif,Grup,Tutar) SELECT {classId},Ad,NULL FROM Grup";
                                command.ExecuteNonQuery();
                            }
                            continue;
                        }
                    }
                    if (table == "Bolge")
                    {
                        if (row.RowState == DataRowState.Deleted)
                        {
                            command.CommandText = "DELETE FROM Bolge WHERE Ad=$ad AND Ad NOT IN (SELECT Bolge FROM Ayar)";
                            command.Parameters.AddWithValue("$ad", row["Ad", DataRowVersion.Original]);
                            if (command.ExecuteNonQuery() != 1)
                                throw new("Aktif bölge silinemez.");
                            continue;
                        }
                        foreach (DataColumn column in data.Columns)
                        {
                            if (!column.ColumnName.StartsWith("K") || row[column] == DBNull.Value) continue;
                            if (!decimal.TryParse(Convert.ToString(row[column]), out decimal factor) || factor <= 0)
                                throw new("Katsayılar pozitif sayı olmalıdır.");
                        }
                        if (row.RowState == DataRowState.Added)
                        {
                            command.CommandText = "INSERT INTO Bolge(" + string.Join(",", data.Columns.Cast<DataColumn>().Select(x => x.ColumnName)) +
                                ") VALUES(" + string.Join(",", data.Columns.Cast<DataColumn>().Select(x => "$" + x.ColumnName)) + ")";
                            foreach (DataColumn column in data.Columns)
                                command.Parameters.AddWithValue("$" + column.ColumnName, row[column]);
                            command.ExecuteNonQuery();
                            continue;
                        }
                    }
                    var assignments = new List<string>();
                    var where = new List<string>();

                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        string column = "\"" + data.Columns[i].ColumnName + "\"";
                        string parameter = "$p" + i;
                        (i < keys ? where : assignments).Add(column + "=" + parameter);
                        command.Parameters.AddWithValue(parameter, row[i]);
                    }

                    if (assignments.Count == 0)
                        continue;

                    command.CommandText = "UPDATE " + table + " SET " + string.Join(",", assignments) +
                        " WHERE " + string.Join(" AND ", where);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
                data.AcceptChanges();
                Veritabani.SemaKontrolunuYenile();
                UpdateStatus();
                ModernMesaj.Show("Kaydedildi.");
                return true;
            }
            catch (Exception ex)
            {
                ModernMesaj.Show(ex.Message);
                return false;
            }
        }

        void AddBolge(object? sender, EventArgs e)
        {
            if (!VerileriHazirla()) return;
            using Form dialog = new()
            {
                Text = "Yeni bölge",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new(380, 125),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };
            TextBox name = new() { Left = 15, Top = 15, Width = 350 };
            Button ok = Button("EKLE"); ok.SetBounds(15, 60, 160, 40); ok.DialogResult = DialogResult.OK;
            Button cancelAdd = Button("İPTAL"); cancelAdd.SetBounds(190, 60, 160, 40); cancelAdd.DialogResult = DialogResult.Cancel;
            dialog.Controls.AddRange([name, ok, cancelAdd]); dialog.AcceptButton = ok; dialog.CancelButton = cancelAdd;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            string n = name.Text.Trim();
            if (n.Length == 0 || data.Select().Any(r => string.Equals(Convert.ToString(r["Ad"]), n, StringComparison.OrdinalIgnoreCase)))
            {
                ModernMesaj.Show("Bölge adı boş veya zaten mevcut.");
                return;
            }
            var row = data.NewRow();
            row["Ad"] = n;
            // Yeni bölgenin katsayıları 1 ile başlar; kullanıcı yalnızca gerekirse değiştirir.
            foreach (DataColumn column in data.Columns) if (column.ColumnName.StartsWith("K")) row[column] = 1d;
            data.Rows.Add(row);
        }
        void DeleteBolge(object? sender, EventArgs e)
        {
            if (!VerileriHazirla()) return;
            if (grid.CurrentRow?.DataBoundItem is not DataRowView view) return;
            string selected = Convert.ToString(view.Row["Ad"])!;
            string activeArea = Convert.ToString(Read("SELECT Bolge FROM Ayar WHERE Id=1").Rows[0][0])!;
            if (selected == activeArea)
            {
                ModernMesaj.Show("Aktif bölge silinemez. Önce Ayarlar bölümünden başka bir bölge seçiniz.");
                return;
            }
            // The actual DB delete happens in SaveGrid so cancelling is harmless.
            if (ModernMesaj.Show(selected + " silinsin mi?", "Bölge sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    == DialogResult.Yes) view.Row.Delete();
        }
        void DeleteCatalogue(object? sender, EventArgs e)
        {
            if (!VerileriHazirla()) return;
            if (grid.CurrentRow?.DataBoundItem is not DataRowView view) return;
            if (data.Select().Length <= 1)
            {
                ModernMesaj.Show("Son kayıt silinemez.");
                return;
            }
            // The active building type is protected by the DELETE subquery in SaveGrid.
            if (ModernMesaj.Show("Seçili kayıt silinsin mi? Sınıf veya grup silinirse bağlı fiyatlar ve sınıfa ait katsayılar kalıcı olarak silinir. Aktif yapı türü korunur.",
                    "Kayıt sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                view.Row.Delete();
        }

        Button save = Button("KAYDET");
        save.Dock = DockStyle.Top;
        save.Enabled = yetkili;
        Button cancel = Button("İPTAL");
        cancel.Dock = DockStyle.Bottom; cancel.BackColor = Color.FromArgb(185, 28, 28);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 84 };
        footer.Controls.Add(save);
        footer.Controls.Add(cancel);
        if (table == "Ayar" && yetkili)
        {
            Button changePassword = Button("YETKİLİ ŞİFRESİNİ DEĞİŞTİR");
            changePassword.Dock = DockStyle.Top;
            changePassword.Click += (_, _) => YetkiliSifreDegistir();
            footer.Height = 126;
            footer.Controls.Add(changePassword);
            changePassword.BringToFront();
        }
        if (table == "Bolge" && yetkili)
        {
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false };
            Button addArea = Button("YENİ BÖLGE EKLE");
            addArea.Width = 190;
            Button removeArea = Button("SEÇİLİ BÖLGEYİ SİL");
            removeArea.Width = 210;
            toolbar.Controls.Add(addArea);
            toolbar.Controls.Add(removeArea);
            footer.Height = 128;
            footer.Controls.Add(toolbar);
            toolbar.BringToFront();
            addArea.Click += AddBolge;
            removeArea.Click += DeleteBolge;
        }
        if ((table == "Sinif" || table == "Grup") && yetkili)
        {
            bool isType = table == "Sinif";
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false };
            Button addRecord = Button("YENİ KAYIT EKLE");
            addRecord.Width = 190;
            Button removeRecord = Button("SEÇİLİ KAYDI SİL");
            removeRecord.Width = 210;
            toolbar.Controls.Add(addRecord);
            toolbar.Controls.Add(removeRecord);
            footer.Height = 128;
            footer.Controls.Add(toolbar);
            toolbar.BringToFront();

            addRecord.Click += (_, _) =>
            {
                if (!VerileriHazirla()) return;
                using Form dialog = new()
                {
                    Text = isType ? "Yeni yapı türü" : "Yeni yapı grubu (A-Z)",
                    StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new(380, 125),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false
                };
                TextBox name = new() { Left = 15, Top = 15, Width = 350 };
                Button ok = Button("EKLE"); ok.SetBounds(15, 60, 160, 40);
                ok.DialogResult = DialogResult.OK;
                Button cancelAdd = Button("İPTAL"); cancelAdd.SetBounds(190, 60, 160, 40);
                cancelAdd.DialogResult = DialogResult.Cancel;
                dialog.Controls.AddRange([name, ok, cancelAdd]);
                dialog.AcceptButton = ok; dialog.CancelButton = cancelAdd;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string n = name.Text.Trim().ToUpper(new CultureInfo("tr-TR"));
                if (n.Length == 0 || (!isType && (n.Length != 1 || n[0] is < 'A' or > 'Z')) ||
                    data.Select().Any(r => string.Equals(Convert.ToString(r["Ad"]), n, StringComparison.OrdinalIgnoreCase)))
                {
                    ModernMesaj.Show("Geçersiz veya mevcut kayıt.");
                    return;
                }
                if (isType)
                {
                    long nextId = data.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["Id", r.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current])).DefaultIfEmpty(0).Max() + 1;
                    if (nextId > 100) { ModernMesaj.Show("En fazla 100 sınıf desteklenir."); return; }
                    data.Rows.Add(nextId, n, 1d);
                }
                else data.Rows.Add(n);
            };
            removeRecord.Click += (_, _) => DeleteCatalogue(null, EventArgs.Empty);
        }
        cancel.Click += (_, _) => OpenPage();
        Func<bool> canLeave = () =>
        {
            if (!VerileriHazirla()) return false;
            if (!data.HasErrors && data.GetChanges() == null) return true;
            var result = ModernMesaj.Show(this,
                "Kaydedilmemiş değişiklikler var. Kaydetmek istiyor musunuz?",
                "Kaydedilmemiş değişiklikler", MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            return result == DialogResult.Yes ? SaveGrid() : result == DialogResult.No;
        };
        save.Click += (_, _) => _ = SaveGrid();
        pendingNavigation = canLeave;
        body.AutoScroll = false;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8, 8, 8, 4),
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, footer.Height));
        grid.Margin = Padding.Empty;
        footer.Margin = Padding.Empty;
        footer.Dock = DockStyle.Fill;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = table == "Ayar" ? 52 : 32;
        grid.RowTemplate.Height = 28;
        layout.Controls.Add(grid, 0, 0);
        layout.Controls.Add(footer, 0, 1);
        body.Controls.Add(layout);
        LockKeys();
    }

    // Main calculation screen: selects the current building type/class and
    // optionally applies KDV to the calculated project amount.
    private void Project()
    {
        var settings = Read("SELECT * FROM Ayar WHERE Id=1").Rows[0];
        Panel viewport = new() { Dock = DockStyle.Fill, AutoScroll = true };
        body.Controls.Add(viewport);
        Panel card = new() { Location = new(20, 16), Size = new(1, 500), BackColor = Color.FromArgb(241, 245, 249) };
        viewport.Controls.Add(card);
        Panel inputs = new Panel { BackColor = Color.White };
        card.Controls.Add(inputs);
        Label section = new Label
        {
            Text = "Proje bilgileri",
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = navy,
            AutoSize = true
        };
        inputs.Controls.Add(section);
        Label region = new Label
        {
            Text = "Bölge: " + Convert.ToString(settings["Bolge"]),
            ForeColor = Color.FromArgb(71, 85, 105),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleRight
        };
        inputs.Controls.Add(region);
        List<(Label label, Control control)> fields = [];

        ComboBox type = new() { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = Read("SELECT Id,Ad FROM Sinif ORDER BY Id"), DisplayMember = "Ad", ValueMember = "Id", FlatStyle = FlatStyle.Flat };
        ComboBox group = new() { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = Read("SELECT Sinif || Grup AS Kod, Tutar FROM Maliyet WHERE Tutar > 0 ORDER BY Sinif,Grup"), DisplayMember = "Kod", FlatStyle = FlatStyle.Flat };
        TextBox area = new() { BorderStyle = BorderStyle.FixedSingle };
        NumericUpDown qty = new() { Minimum = 1, Maximum = 100000, Value = 1, BorderStyle = BorderStyle.FixedSingle };
        CheckBox vat = new() { Text = "KDV dahil (%" + Convert.ToString(settings["KDV"]) + ")", AutoSize = true, ForeColor = navy };
        AddField("Yapı türü", type);
        AddField("Yapı sınıfı / grubu", group);
        AddField("Yapı alanı (m²)", area);
        AddField("Proje miktarı", qty);
        inputs.Controls.Add(vat);
        if (!long.TryParse(Convert.ToString(settings["Sinif"], CultureInfo.InvariantCulture), out long defaultType)) defaultType = 2;
        ApplyDefaults();
        if (IsHandleCreated) BeginInvoke(new Action(ApplyDefaults));
        Panel projectCard = AmountCard("PROJE BEDELİ", navy, out Label projectAmount, out Label projectDetail);
        Panel receiptCard = AmountCard("DEKONT BEDELİ", Color.FromArgb(22, 101, 52), out Label receiptAmount, out Label receiptDetail);
        projectDetail.Text = "KDV hariç";
        receiptDetail.Text = "Dekont tutarı";
        Panel service = new() { BackColor = Color.White };
        card.Controls.Add(service);
        Label serviceLabel = new() { Text = "AKTİF HİZMET BÖLÜMÜ", ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 9, FontStyle.Bold), AutoSize = true, Location = new(16, 10) };
        Label serviceValue = new() { Text = Convert.ToString(settings["Hizmet"]), ForeColor = navy, Font = new Font("Segoe UI", 11, FontStyle.Bold), AutoEllipsis = true };
        service.Controls.Add(serviceLabel); service.Controls.Add(serviceValue);
        Button calc = Button("HESAPLA");
        calc.FlatAppearance.BorderSize = 0;
        inputs.Controls.Add(calc);
        Button clear = Button("TEMİZLE");
        clear.BackColor = Color.FromArgb(226, 232, 240);
        clear.ForeColor = navy;
        clear.FlatAppearance.BorderSize = 0;
        inputs.Controls.Add(clear);
        bool resetting = false;
        clear.Click += (_, _) =>
        {
            resetting = true;
            try
            {
                area.Clear();
                qty.Value = 1;
                vat.Checked = false;
                ApplyDefaults();
            }
            finally { resetting = false; }
            projectAmount.Text = receiptAmount.Text = "—";
            projectDetail.Text = vat.Checked ? "KDV dahil" : "KDV hariç";
        };
        calc.Click += (_, _) => UpdateAmount(true);
        area.TextChanged += (_, _) => UpdateAmount();
        qty.ValueChanged += (_, _) => UpdateAmount();
        vat.CheckedChanged += (_, _) => UpdateAmount();
        type.SelectedIndexChanged += (_, _) => UpdateAmount();
        group.SelectedIndexChanged += (_, _) => UpdateAmount();
        area.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { calc.PerformClick(); e.SuppressKeyPress = true; } };
        EventHandler resize = (_, _) => ApplyResponsiveLayout();
        viewport.ClientSizeChanged += resize;
        card.Disposed += (_, _) => viewport.ClientSizeChanged -= resize;
        ApplyResponsiveLayout();
        Func<bool> canLeave = () => card.IsDisposed || string.IsNullOrWhiteSpace(area.Text) ||
            ModernMesaj.Show(this, "Mevcut hesaplama bilgileri silinecektir. Çıkmak istediğinizden emin misiniz?",
                "Hesaplama Ekranından Çıkış", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        pendingNavigation = canLeave;

        void AddField(string label, Control control)
        {
            Label caption = new()
            {
                Text = label,
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            inputs.Controls.Add(caption);
            control.Font = new Font("Segoe UI", 12);
            inputs.Controls.Add(control);
            fields.Add((caption, control));
        }

        // Selects the configured building type (falling back to type 2, then the first)
        // and the configured class/group (falling back to 1A, then the first).
        void ApplyDefaults()
        {
            if (type.IsDisposed || group.IsDisposed) return;
            int selectedType = -1;
            int fallbackType = -1;
            for (int index = 0; index < type.Items.Count; index++)
            {
                if (type.Items[index] is DataRowView item &&
                    long.TryParse(Convert.ToString(item["Id"], CultureInfo.InvariantCulture), out long id))
                {
                    if (id == defaultType) selectedType = index;
                    if (id == 2) fallbackType = index;
                }
            }
            if (selectedType < 0) selectedType = fallbackType;
            if (selectedType < 0 && type.Items.Count > 0) selectedType = 0;
            if (selectedType >= 0) type.SelectedIndex = selectedType;
            string defaultGroup = Convert.ToString(settings["VarsayilanGrup"]) ?? "1A";
            int groupIndex = group.FindStringExact(defaultGroup);
            if (groupIndex >= 0)
            {
                group.SelectedIndex = groupIndex;
                return;
            }
            if (group.Items.Count > 0)
            {
                int fallbackGroup = group.FindStringExact("1A");
                group.SelectedIndex = fallbackGroup >= 0 ? fallbackGroup : 0;
            }
        }

        Panel AmountCard(string title, Color color, out Label amount, out Label detail)
        {
            Panel panel = new() { BackColor = color };
            card.Controls.Add(panel);
            Label caption = new()
            {
                Text = title,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(16, 12),
                AutoSize = true
            };
            panel.Controls.Add(caption);
            amount = new Label
            {
                Text = "—",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 24, FontStyle.Bold),
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            panel.Controls.Add(amount);
            detail = new Label { ForeColor = Color.White, Font = new Font("Segoe UI", 10), AutoEllipsis = true };
            panel.Controls.Add(detail);
            return panel;
        }

        void UpdateAmount(bool showError = false)
        {
            if (resetting || card.IsDisposed) return;
            try
            {
                if (!decimal.TryParse(area.Text, NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out decimal m2) || m2 <= 0)
                    throw new Exception("Geçerli bir yapı alanı giriniz.");
                if (type.SelectedValue == null || group.SelectedIndex < 0)
                    throw new Exception("Yapı türü ve sınıfını seçiniz.");
                if (group.SelectedItem is not DataRowView cost || cost["Tutar"] == DBNull.Value ||
                    Convert.ToDecimal(cost["Tutar"], CultureInfo.InvariantCulture) <= 0)
                    throw new Exception("Seçilen yapı sınıfı / grubu için birim maliyet tanımlanmamış. Birim Maliyetler bölümünden pozitif bir tutar giriniz.");
                var result = Hesaplama.Hesapla(m2, (int)qty.Value, Convert.ToInt32(type.SelectedValue), group.Text, vat.Checked);
                projectAmount.Text = result.matrah.ToString("N" + result.basamak) + " TL";
                receiptAmount.Text = result.dekont.ToString("N" + result.basamak) + " TL";
                projectDetail.Text = vat.Checked ? "KDV dahil" : "KDV hariç";
            }
            catch (Exception ex)
            {
                projectAmount.Text = receiptAmount.Text = "—";
                projectDetail.Text = vat.Checked ? "KDV dahil" : "KDV hariç";
                if (showError) ModernMesaj.Show(ex.Message);
            }
        }

        // Two columns on wide screens, a single column below 540 pixels.
        void ApplyResponsiveLayout()
        {
            if (card.IsDisposed) return;
            int width = Math.Max(280, Math.Min(960, viewport.ClientSize.Width - 44 - SystemInformation.VerticalScrollBarWidth));
            bool narrow = width < 540;
            int column = narrow ? width - 40 : (width - 60) / 2;
            card.SuspendLayout();
            inputs.SuspendLayout();
            card.Width = width;
            card.Left = Math.Max(12, (viewport.ClientSize.Width - width - SystemInformation.VerticalScrollBarWidth) / 2);
            section.Location = new Point(20, 14);
            region.SetBounds(narrow ? 20 : width / 2, narrow ? 44 : 14, narrow ? width - 40 : width / 2 - 20, 26);
            int top = narrow ? 82 : 58;
            for (int index = 0; index < fields.Count; index++)
            {
                int x = narrow ? 20 : 20 + index % 2 * (column + 20);
                int y = top + (narrow ? index * 70 : index / 2 * 78);
                fields[index].label.Location = new Point(x, y);
                fields[index].control.SetBounds(x, y + 26, column, fields[index].control.Height);
            }
            int optionsTop = top + (narrow ? 280 : 156);
            vat.Location = new Point(20, optionsTop + 8);
            int buttonsTop = narrow ? optionsTop + 42 : optionsTop;
            int buttonsLeft = narrow ? 20 : 40 + column;
            int buttonWidth = (column - 10) / 2;
            calc.SetBounds(buttonsLeft, buttonsTop, buttonWidth, 42);
            clear.SetBounds(buttonsLeft + buttonWidth + 10, buttonsTop, buttonWidth, 42);
            int inputsHeight = buttonsTop + 60;
            inputs.SetBounds(0, 0, width, inputsHeight);
            int cardsTop = inputsHeight + 14;
            int cardWidth = narrow ? width : (width - 14) / 2;
            projectCard.SetBounds(0, cardsTop, cardWidth, 120);
            receiptCard.SetBounds(narrow ? 0 : cardWidth + 14, narrow ? cardsTop + 134 : cardsTop,
                narrow ? width : width - cardWidth - 14, 120);
            foreach (var (panel, amount, detail) in new[]
                { (projectCard, projectAmount, projectDetail), (receiptCard, receiptAmount, receiptDetail) })
            {
                amount.SetBounds(16, 36, panel.Width - 32, 48);
                detail.SetBounds(16, 88, panel.Width - 32, 22);
            }
            int serviceTop = cardsTop + (narrow ? 268 : 134);
            service.SetBounds(0, serviceTop, width, 76);
            serviceValue.SetBounds(16, 32, width - 32, 34);
            card.Height = serviceTop + 76;
            inputs.ResumeLayout();
            card.ResumeLayout();
        }
    }

    private void HakkindaEkrani()
    {
        FlowLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new(20)
        };
        body.Controls.Add(panel);
        Panel logoPanel = new() { Width = 540, Height = 120, BackColor = navy, Margin = new(0, 0, 0, 12) };
        PictureBox logo = new() { Location = new(12, 12), Size = new(96, 96), SizeMode = PictureBoxSizeMode.StretchImage, Image = BrandImage("SB.jpg") };
        logo.Disposed += (_, _) => { logo.Image?.Dispose(); };
        logoPanel.Controls.Add(logo);
        Label logoText = new()
        {
            Location = new(120, 12), Size = new(410, 96), ForeColor = Color.White,
            Font = new("Segoe UI", 13, FontStyle.Bold),
            Text = "ÖRNEK YAZILIM\nGALNETEC İMO PROJE V3.0\nİnşaat Mühendisliği Proje Hesaplama Sistemi"
        };
        logoPanel.Controls.Add(logoText);
        panel.Controls.Add(logoPanel);

        FlowLayoutPanel actions = new FlowLayoutPanel { Width = 540, Height = 132, WrapContents = true, Margin = new(0, 8, 0, 4) };
        AboutRow("Program sürümü: 3.0  |  Yayın yılı: 2026");
        AboutRow("Geliştirici: Örnek Yazılım");
        aboutOwner = AboutRow("Lisans sahibi: " + Lisans.LisansSahibi(), true);
        aboutLicense = AboutRow(Lisans.Kontrol().message);
        AboutRow("İletişim ve Teknik Destek", true);
        AboutRow("Sabit telefon: 0212 555 00 00");
        AboutRow("Cep telefonu / WhatsApp: 0555 000 00 00");
        AboutRow("E-posta: info@destek.example");
        AboutRow("Web: www.destek.example");
        AboutRow("Web: www.destek-tr.example");
        panel.Controls.Add(actions);
        AddSupportAction("WhatsApp Teknik Destek", OpenWhatsAppSupport, Color.FromArgb(21, 128, 61));
        AddSupportAction("E-posta Gönder", OpenEmailSupport, blue);
        AddSupportAction("Web Sitesi (.com)", OpenWebsiteSupport, blue);
        AddSupportAction("Web Sitesi (.com.tr)", OpenTurkishWebsiteSupport, blue);
        AddSupportAction("Destek Bilgilerini Kopyala", CopySupportInformation, navy);
        AboutRow("© 2026 Örnek Yazılım. Tüm hakları saklıdır.");

        Label AboutRow(string value, bool bold = false)
        {
            Label row = new()
            {
                Text = value,
                AutoSize = true,
                MaximumSize = new(540, 0),
                Font = new Font("Segoe UI", 11, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = navy,
                Margin = new(0, 3, 0, 3)
            };
            panel.Controls.Add(row);
            return row;
        }

        void OpenLink(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception)
            {
                ModernMesaj.Show(this, "Bağlantı açılamadı. İnternet bağlantınızı ve varsayılan uygulamalarınızı kontrol ediniz.",
                    "Teknik Destek", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        void AddSupportAction(string title, Action action, Color color)
        {
            Button button = Button(title);
            button.Width = 260;
            button.Height = 36;
            button.BackColor = color;
            button.Margin = new(0, 3, 8, 3);
            button.Click += (_, _) => action();
            actions.Controls.Add(button);
        }

        void OpenWhatsAppSupport() => OpenLink("https://wa.me/905550000000");
        void OpenEmailSupport() => OpenLink("mailto:info@destek.example");
        void OpenWebsiteSupport() => OpenLink("https://www.destek.example");
        void OpenTurkishWebsiteSupport() => OpenLink("https://www.destek-tr.example");

        void CopySupportInformation()
        {
            try
            {
                var licence = Lisans.Kontrol();
                Clipboard.SetText("GALNETEC İMO PROJE V3.0\nCihaz kodu: " + Lisans.Cihaz()
                    + "\nLisans sahibi: " + Lisans.LisansSahibi()
                    + "\nLisans: " + (licence.ok ? $"{licence.days} gün kaldı" : "Geçersiz"));
                ModernMesaj.Show(this, "Destek bilgileri panoya kopyalandı.", "Bilgilendirme");
            }
            catch (Exception ex)
            {
                ModernMesaj.Show(this, "Destek bilgileri kopyalanamadı: " + ex.Message, "Bilgilendirme");
            }
        }
    }

    private void YedeklemeEkrani()
    {
        FlowLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new(24)
        };
        body.Controls.Add(panel);
        panel.Controls.Add(new Label
        {
            Text = "Bölge, katsayı, maliyet ve ayar bilgilerini yedekleyin.\nLisans ve yetkili şifresi yedeğe dahil değildir.",
            AutoSize = true,
            Margin = new(0, 0, 0, 20)
        });
        Button backup = Button("YEDEK AL");
        backup.Width = 320;
        panel.Controls.Add(backup);
        Button restore = Button("YEDEKTEN GERİ YÜKLE");
        restore.Width = 320;
        restore.BackColor = Color.FromArgb(21, 128, 61);
        restore.Enabled = yetkili;
        panel.Controls.Add(restore);
        Button import = Button("LİSANS MERKEZİNDEN AYARLARI AL");
        import.Width = 320;
        import.Enabled = yetkili;
        panel.Controls.Add(import);
        import.Click += async (_, _) =>
        {
            if (!yetkili) return;
            import.Enabled = false;
            try
            {
                string? backupPath = await MerkeziAyarAktarimi.RunAsync(this);
                if (backupPath != null)
                {
                    ModernMesaj.Show(this, "Seçilen ayarlar aktarıldı.\nKayıtlı KDV: %"
                        + MerkeziAyarAktarimi.CurrentKdv() + "\nGüvenlik yedeği: " + backupPath,
                        "Bilgilendirme");
                    OpenPage();
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed) ModernMesaj.Show(this, ex.Message, "Merkezi ayar aktarımı");
            }
            finally { if (!import.IsDisposed) import.Enabled = yetkili; }
        };

        Button defaults = Button("VARSAYILAN DEĞERLERE DÖN");
        defaults.Width = 320;
        defaults.Enabled = yetkili;
        panel.Controls.Add(defaults);
        defaults.Click += async (_, _) =>
        {
            if (!yetkili) return;
            defaults.Enabled = false;
            try
            {
                string? backupPath = await MerkeziAyarAktarimi.ResetAsync(this, false);
                if (backupPath != null)
                {
                    Veritabani.MerkeziIlkKurulumTamamla();
                    ModernMesaj.Show(this, "Güncel merkezi ayarlar yüklendi.\nKayıtlı KDV: %"
                        + MerkeziAyarAktarimi.CurrentKdv() + "\nGüvenlik yedeği: " + backupPath,
                        "Bilgilendirme");
                    OpenPage();
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed) ModernMesaj.Show(this, ex.Message, "Varsayılan değerlere dön");
            }
            finally { if (!defaults.IsDisposed) defaults.Enabled = yetkili; }
        };
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new(620, 0),
            Text = yetkili ? "Geri yükleme mevcut verilerin yerine seçilen yedeği koyar."
                : "Geri yükleme için F11 ile yetkili girişi yapınız.",
            Margin = new(0, 12, 0, 12)
        });
        Label last = new() { AutoSize = true, MaximumSize = new(620, 0), Text = "Bu oturumda henüz yedek alınmadı." };
        panel.Controls.Add(last);
        backup.Click += (_, _) =>
        {
            using SaveFileDialog dialog = new()
            {
                Filter = "İMO veritabanı yedeği (*.db)|*.db",
                FileName = "IMO_Yedek_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db",
                AddExtension = true, DefaultExt = "db", OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                Veritabani.YedekAl(dialog.FileName);
                last.Text = "Son yedek: " + dialog.FileName;
                ModernMesaj.Show(this, "Yedek başarıyla oluşturuldu.", "Bilgilendirme");
            }
            catch (Exception ex) { ModernMesaj.Show(this, ex.Message, "Yedekleme hatası"); }
        };

        restore.Click += (_, _) =>
        {
            if (!yetkili) return;
            using OpenFileDialog dialog = new()
            {
                Filter = "İMO veritabanı yedeği (*.db)|*.db",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            if (ModernMesaj.Show(this, "Mevcut veriler seçilen yedekle değiştirilecek. Önce güvenlik yedeği alınacaktır. Devam edilsin mi?",
                "Geri yükleme", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                string emergency = Veritabani.YedekGeriYukle(dialog.FileName);
                ModernMesaj.Show(this, "Geri yükleme tamamlandı.\nGüvenlik yedeği: " + emergency,
                    "Bilgilendirme");
                OpenPage();
            }
            catch (Exception ex) { ModernMesaj.Show(this, ex.Message, "Geri yükleme hatası"); }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }
    private System.ComponentModel.IContainer? components = null;
    private void InitializeComponent() 
    {
        this.components = new System.ComponentModel.Container();
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(800, 450);
        this.Text = "Form1";
    }

    // Builds the reference price list (every area × every priced class/group),
    // with filtering, Excel export and print preview.
    private void ReferansEkrani()
    {
        DataTable data = new DataTable(); string listHeading = ""; string details = ""; string format = "N0";
        FlowLayoutPanel filters = new()
        {
            Dock = DockStyle.Top,
            Height = 105,
            AutoScroll = true,
            Padding = new(8)
        };
        TextBox search = new TextBox { Width = 110, PlaceholderText = "Alan (m²)" };
        ComboBox group = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
        ComboBox type = new() { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = Read("SELECT Id,Ad FROM Sinif ORDER BY Id"), DisplayMember = "Ad", ValueMember = "Id" };
        NumericUpDown qty = new() { Minimum = 1, Maximum = 100, Value = 1, Width = 60 };
        CheckBox vat = new() { Text = "KDV dahil", AutoSize = true };
        DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells, BackgroundColor = Color.White, RowHeadersVisible = false };
        Label note = new() { Dock = DockStyle.Bottom, Height = 54, ForeColor = navy };
        Button run = Button("Listeyi hesapla"); Button export = Button("Excel'e aktar"); Button print = Button("Sayfayı Yazdır");
        filters.Controls.AddRange([type, qty, vat, run, search, group, export, print]);
        search.TextChanged += (_, _) => ApplyReferenceFilters();
        group.SelectedIndexChanged += (_, _) => ApplyReferenceFilters();
        type.SelectedIndexChanged += (_, _) => InvalidateReferenceList();
        qty.ValueChanged += (_, _) => InvalidateReferenceList();
        vat.CheckedChanged += (_, _) => InvalidateReferenceList();
        run.Click += (_, _) => CalculateReferenceList();
        export.Click += (_, _) =>
        {
            using SaveFileDialog dialog = new() { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "IMO_Referans.xlsx" };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            try
            {
                using XLWorkbook workbook = new(); var sheet = workbook.AddWorksheet("Referans"); int cols = data.Columns.Count;
                sheet.Range(1, 1, 1, cols).Merge().Value = listHeading; sheet.Range(1, 1, 1, cols).Style.Font.Bold = true; sheet.Range(1, 1, 1, cols).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                for (int c = 0; c < cols; c++) sheet.Cell(2, c + 1).Value = data.Columns[c].ColumnName;
                int row = 3;
                foreach (DataRow r in data.Rows) { for (int c = 0; c < cols; c++) sheet.Cell(row, c + 1).Value = Convert.ToDouble(r[c]); row++; }
                var table = sheet.Range(2, 1, row - 1, cols); table.Style.Border.InsideBorder = XLBorderStyleValues.Thin; table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                sheet.Range(2, 1, 2, cols).Style.Font.Bold = true; sheet.Range(2, 1, 2, cols).Style.Fill.BackgroundColor = XLColor.LightGray;
                sheet.Range(3, 2, row - 1, cols).Style.NumberFormat.Format = "#,##0" + (format == "N0" ? "" : "." + new string('0', int.Parse(format[1..])));
                sheet.Range(row, 1, row, cols).Merge().Value = details; sheet.Columns(1, cols).Width = 13; sheet.SheetView.FreezeRows(2);
                sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape; sheet.PageSetup.PaperSize = XLPaperSize.A4Paper; sheet.PageSetup.FitToPages(1, 0); sheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
                workbook.SaveAs(dialog.FileName); MessageBox.Show("Excel dosyası kaydedildi.");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        };
        // Use the full horizontal printable width. Column widths are proportional
        // to their contents; the font size and row height are calculated from it.
        print.Click += (_, _) =>
        {
            try
            {
                if (data.Rows.Count == 0) return;
                using PrintDocument printer = new();
                printer.DocumentName = listHeading; string[] headers = data.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray();
                string[][] values = data.Rows.Cast<DataRow>().Select(r => headers.Select((h, c) => { decimal value = Convert.ToDecimal(r[c]); return value.ToString(c == 0 ? "0.##" : format); }).ToArray()).ToArray();
                int mode = 1, rowIndex = 0, pageIndex = 0;
                int pageCount = 1;
                float requestedFont = 8;
                printer.BeginPrint += (_, _) => { rowIndex = 0; pageIndex = 0; };
                printer.PrintPage += (_, e) =>
                {
                    var graphics = e.Graphics!;
                    graphics.PageUnit = GraphicsUnit.Display;
                    var full = RectangleF.Intersect(e.MarginBounds, e.PageSettings!.PrintableArea);
                    // Print controllers draw relative to the physical page. The
                    // preview controller already uses the printable-area origin.
                    if (!printer.PrintController.IsPreview)
                        full.Offset(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
                    if (full.Width <= 0 || full.Height <= 0)
                        throw new("Baskı alanı bulunamadı.");
                    using Font normalFont = new("Segoe UI", 8), boldFont = new("Segoe UI", 8, FontStyle.Bold);
                    using var alignment = new StringFormat(StringFormat.GenericTypographic)
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center,
                        FormatFlags = StringFormatFlags.NoWrap
                    };
                    var widths = new float[headers.Length];
                    for (int c = 0; c < headers.Length; c++)
                    {
                        widths[c] = graphics.MeasureString(headers[c], boldFont).Width + 4;
                        foreach (var rowValues in values) widths[c] = Math.Max(widths[c], graphics.MeasureString(rowValues[c], normalFont).Width + 4);
                    }
                    float total = widths.Sum(); for (int c = 0; c < widths.Length; c++) widths[c] = widths[c] / total * full.Width;
                    float rowAreaHeight = full.Height - 20 - 14 - 12;
                    float font = mode == 0 ? 9 : mode == 1 ? 8 : requestedFont;
                    for (int c = 0; c < headers.Length; c++)
                    {
                        float requestedHeight = 8 * Math.Max(.1f, widths[c] - 2) /
                            Math.Max(1, widths[c] / full.Width * total - 4);
                        font = Math.Min(font, requestedHeight);
                    }
                    float rowHeight = mode == 0 ? rowAreaHeight / (values.Length + 1) : Math.Max(12f, font * 100f / 72f * 1.45f + 2f);
                    font = Math.Min(font, rowHeight * .72f * 72f / 100f);
                    if (rowHeight <= 0 || rowAreaHeight < rowHeight * 2)
                        throw new("Baskı alanı yetersiz.");
                    int rows = Math.Max(1, (int)Math.Floor((rowAreaHeight / rowHeight) + .0001f) - 1);
                    if (mode == 0) rows = values.Length;
                    int pages = (values.Length + rows - 1) / rows;
                    pageCount = pages;
                    using Font cellFont = new("Segoe UI", Math.Max(.5f, font)), headerFont = new("Segoe UI", Math.Max(.5f, font), FontStyle.Bold), titleFont = new("Segoe UI", 10, FontStyle.Bold), smallFont = new("Segoe UI", 7);
                    using Pen line = new(Color.Gray, .35f);
                    float y = full.Top;
                    graphics.DrawString(listHeading, titleFont, Brushes.Black, new RectangleF(full.Left, y, full.Width, 20), alignment);
                    graphics.DrawString(details, smallFont, Brushes.Black, new RectangleF(full.Left, y + 20, full.Width, 14), alignment); y += 20 + 14;
                    void DrawRow(string[] cells, bool header)
                    {
                        float x = full.Left; for (int i = 0; i < cells.Length; i++)
                        {
                            RectangleF cell = new(x, y, widths[i], rowHeight);
                            if (header) graphics.FillRectangle(Brushes.Gainsboro, cell);
                            graphics.DrawRectangle(line, cell.X, cell.Y, cell.Width, cell.Height);
                            graphics.DrawString(cells[i], header ? headerFont : cellFont, Brushes.Black, cell, alignment); x += widths[i];
                        } y += rowHeight;
                    }
                    DrawRow(headers, true); int count = Math.Min(values.Length, rowIndex + rows);
                    while (rowIndex < count) DrawRow(values[rowIndex++], false);
                    pageIndex++; graphics.DrawString($"Sayfa {pageIndex} / {pages}", smallFont, Brushes.Black, new RectangleF(full.Left, full.Bottom - 12, full.Width, 12), alignment);
                    e.HasMorePages = rowIndex < values.Length;
                };
                using Form window = new()
                {
                    Text = "Referans fiyat listesi | Baskı ön izleme", StartPosition = FormStartPosition.CenterParent,
                    Width = 1180, Height = 820, MinimumSize = new(850, 600), BackColor = Color.FromArgb(241, 245, 249),
                    Font = new("Segoe UI", 10), AutoScaleMode = AutoScaleMode.Dpi
                };
                var main = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new(16)
                };
                main.ColumnStyles.Add(new(SizeType.Absolute, 300));
                main.ColumnStyles.Add(new(SizeType.Percent, 100));
                var side = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                    WrapContents = false, AutoScroll = true, BackColor = Color.White,
                    Padding = new(18)
                };
                var previewPanel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
                    Padding = new(12, 0, 0, 0)
                };
                previewPanel.RowStyles.Add(new(SizeType.Absolute, 48));
                previewPanel.RowStyles.Add(new(SizeType.Percent, 100));
                var zoomPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                using var preview = new PrintPreviewControl
                {
                    Dock = DockStyle.Fill, AutoZoom = true, BackColor = Color.FromArgb(226, 232, 240),
                    UseAntiAlias = true
                };
                var printers = new ComboBox { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (string installed in PrinterSettings.InstalledPrinters) printers.Items.Add(installed);
                string selectedPrinter = printer.PrinterSettings.PrinterName;
                if (printers.Items.Contains(selectedPrinter)) printers.SelectedItem = selectedPrinter;
                else if (printers.Items.Count > 0) printers.SelectedIndex = 0;

                ComboBox orientation = new() { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
                orientation.Items.AddRange(["Dikey (A4)", "Yatay (A4)"]);
                orientation.SelectedIndex = 0;
                NumericUpDown copies = new() { Width = 100, Minimum = 1, Maximum = 99, Value = 1 };
                ComboBox fit = new() { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
                fit.Items.AddRange(["Tek sayfaya sığdır", "Genişliğe sığdır", "Okunaklı baskı", "Özel ölçek"]);
                fit.SelectedIndex = 1;
                NumericUpDown fontSize = new() { Width = 100, Minimum = 6, Maximum = 14, Value = 9 };
                Label printStatus = new Label { Width = 250, Height = 70, ForeColor = Color.FromArgb(71, 85, 105), Text = "A4 • Tek sayfa • Otomatik ölçek" };
                Button printNow = SideButton("", true);
                var edit = SideButton(""); var cancel = SideButton("");
                side.Controls.AddRange(new Control[]{
                    SideLabel("", 16), SideLabel(""), printers,
                    SideLabel(""), orientation, SideLabel(""), copies,
                    SideLabel(""), fit, SideLabel(""), fontSize,
                    SideLabel(""), printStatus, printNow, edit, cancel
                });

                ComboBox zoom = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
                zoom.Items.AddRange(["Sayfaya sığdır", "50%", "75%", "100%", "150%", "200%"]); zoom.SelectedIndex = 0;
                zoomPanel.Controls.Add(SideLabel("", 12)); zoomPanel.Controls.Add(zoom);
                var prev = new Button { Text = "‹", Width = 35 }; var next = new Button { Text = "›", Width = 35 };
                Label pageLabel = new() { AutoSize = true, Text = "Sayfa 1" };
                zoomPanel.Controls.Add(prev); zoomPanel.Controls.Add(next); zoomPanel.Controls.Add(pageLabel);
                prev.Click += (_, _) => preview.StartPage = Math.Max(0, preview.StartPage - 1);
                next.Click += (_, _) => preview.StartPage = Math.Min(pageCount - 1, preview.StartPage + 1);
                preview.StartPageChanged += (_, _) => pageLabel.Text = $"Sayfa {preview.StartPage + 1}";
                previewPanel.Controls.Add(zoomPanel, 0, 0);
                previewPanel.Controls.Add(preview, 0, 1);
                main.Controls.Add(side, 0, 0);
                main.Controls.Add(previewPanel, 1, 0);
                window.Controls.Add(main);
                bool ready = false;

                // Rebuild the document from the selected options.
                void ApplyOptions()
                {
                    ready = false; printNow.Enabled = false;
                    try
                    {
                        // Never let a failed selection keep an earlier printer's
                        // invisible preview document alive for Print Now.
                        preview.Document = null;
                        if (printers.SelectedItem == null) { printStatus.Text = "Kurulu yazıcı bulunamadı."; return; }
                        printer.PrinterSettings.PrinterName = printers.SelectedItem.ToString()!;
                        if (!printer.PrinterSettings.IsValid) throw new("Yazıcı kullanılamıyor.");
                        PaperSize? paper = printer.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4);
                        if (paper == null) throw new("Seçilen yazıcı A4 kağıdı desteklemiyor.");
                        printer.DefaultPageSettings.PaperSize = paper;
                        printer.DefaultPageSettings.Landscape = orientation.SelectedIndex == 1;
                        printer.DefaultPageSettings.Margins = new(0, 0, 0, 0);
                        mode = fit.SelectedIndex;
                        requestedFont = mode == 2 ? 10 : (float)fontSize.Value;
                        fontSize.Enabled = mode == 3;
                        preview.StartPage = 0;
                        preview.Document = printer;
                        preview.InvalidatePreview();
                        printStatus.Text = mode == 0 ? "A4 • Tek sayfa • Minimum kenar boşluğu" : "A4 • Çok sayfa • Minimum kenar boşluğu";
                        ready = true; printNow.Enabled = true;
                    }
                    catch (Exception ex) { printStatus.Text = ex.Message; }
                }
                printers.SelectedIndexChanged += (_, _) => ApplyOptions();
                orientation.SelectedIndexChanged += (_, _) => ApplyOptions();
                edit.Click += (_, _) => ApplyOptions();
                fit.SelectedIndexChanged += (_, _) => ApplyOptions();
                fontSize.ValueChanged += (_, _) => ApplyOptions();
                zoom.SelectedIndexChanged += (_, _) =>
                {
                    if (zoom.SelectedIndex == 0) preview.AutoZoom = true;
                    else { preview.AutoZoom = false; preview.Zoom = new double[] { 1, .5, .75, 1, 1.5, 2 }[zoom.SelectedIndex]; }
                };
                cancel.Click += (_, _) => window.Close();
                printNow.Click += (_, _) =>
                {
                    if (!ready) return;
                    try { printer.PrinterSettings.Copies = (short)copies.Value; printer.Print(); }
                    catch (Exception ex) { MessageBox.Show(window, ex.Message, "Yazdırma hatası"); }
                };
                window.Shown += (_, _) => ApplyOptions();
                window.ShowDialog(this);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        };
        body.Controls.Add(grid); body.Controls.Add(filters); body.Controls.Add(note);
        DataTable selected = Read("SELECT Sinif FROM Ayar WHERE Id=1");
        if (selected.Rows.Count > 0) type.SelectedValue = Convert.ToInt64(selected.Rows[0][0]);
        CalculateReferenceList();

        void ApplyReferenceFilters()
        {
            if (data.Columns.Count == 0) return;
            data.DefaultView.RowFilter = decimal.TryParse(search.Text, out decimal m2)
                ? "[Alan (m²)] = " + m2.ToString(CultureInfo.InvariantCulture)
                : string.IsNullOrWhiteSpace(search.Text) ? "" : "1=0";
            grid.DataSource = data.DefaultView;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.Visible = column.Index == 0 || group.SelectedIndex <= 0 || column.Name == group.Text;
                column.DefaultCellStyle.Format = column.Index == 0 ? "0.##" : format;
            }
        }

        void CalculateReferenceList()
        {
            export.Enabled = print.Enabled = false;
            grid.DataSource = null;
            data = new DataTable();
            try
            {
                DataRow settings = Read("SELECT Bolge,Hizmet,Basamak FROM Ayar WHERE Id=1").Rows[0];
                string[] codes = Read("SELECT m.Sinif || m.Grup AS Kod FROM Maliyet m JOIN Sinif s ON s.Id=m.Sinif JOIN Grup g ON g.Ad=m.Grup WHERE m.Tutar>0 ORDER BY m.Sinif,m.Grup")
                    .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])!).ToArray();
                decimal[] areas = Read("SELECT DISTINCT Alan FROM Oran WHERE Alan>0 ORDER BY Alan")
                    .Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[0])).ToArray();
                if (codes.Length == 0 || areas.Length == 0)
                    throw new Exception("Geçerli alan veya birim maliyet bulunamadı.");
                DataTable table = new();
                table.Columns.Add("Alan (m²)", typeof(decimal));
                foreach (string code in codes) table.Columns.Add(code, typeof(decimal));
                foreach (decimal area in areas)
                {
                    DataRow row = table.NewRow();
                    row[0] = area;
                    for (int c = 0; c < codes.Length; c++)
                    {
                        try
                        {
                            row[c + 1] = Hesaplama.Hesapla(area, (int)qty.Value, Convert.ToInt32(type.SelectedValue), codes[c], vat.Checked).matrah;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception($"{area} m² / {codes[c]}: {ex.Message}");
                        }
                    }
                    table.Rows.Add(row);
                }
                listHeading = "İMO " + Convert.ToString(settings[0]) + " REFERANS FİYAT LİSTESİ";
                details = $"{type.Text} • {settings[1]} • {qty.Value} adet • KDV {(vat.Checked ? "dahil" : "hariç")}";
                format = "N" + Convert.ToInt32(settings[2]);
                data = table;
                group.Items.Clear();
                group.Items.Add("Tümü");
                foreach (string code in codes) group.Items.Add(code);
                group.SelectedIndex = 0;
                ApplyReferenceFilters();
                note.Text = listHeading + "\n" + details + $" • {areas.Length} alan / {codes.Length} grup";
                export.Enabled = print.Enabled = true;
            }
            catch (Exception ex)
            {
                note.Text = "Hesaplama tamamlanamadı.";
                MessageBox.Show(ex.Message);
            }
        }

        void InvalidateReferenceList()
        {
            export.Enabled = print.Enabled = false;
            grid.DataSource = null;
            data = new DataTable();
            note.Text = "Seçimler değişti. Listeyi yeniden hesaplayın.";
        }
    }

    private string SifreDosyasi => Path.Combine(Veritabani.Klasor, "yetkili.dat");
    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, HashAlgorithmName.SHA256, 32);
    private bool Dogrula(string password)
    {
        byte[] bytes = File.ReadAllBytes(SifreDosyasi);
        if (bytes.Length != 48) throw new InvalidDataException("Yetkili kaydı geçersiz.");
        return CryptographicOperations.FixedTimeEquals(Hash(password, bytes[..16]), bytes[16..]);
    }
    private void SifreKaydet(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] record = new byte[48];
        salt.CopyTo(record, 0);
        Hash(password, salt).CopyTo(record, 16);
        Directory.CreateDirectory(Veritabani.Klasor);
        string temp = SifreDosyasi + ".tmp";
        File.WriteAllBytes(temp, record);
        File.Move(temp, SifreDosyasi, true);
    }

    // The request code is sent to the developer. Only the developer-held private
    // key can produce an RSA signature that this public key accepts.
    private void SifreKurtarma()
    {
        try
        {
            string machine = Convert.ToString(Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null))
                ?? throw new InvalidOperationException("Bilgisayar kimliği okunamadı.");
            string machineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)));
            DateTimeOffset expiry = DateTimeOffset.UtcNow.AddMinutes(15);
            string request = "IMO-RESET-V1|" + machineId + "|" + expiry.ToUnixTimeSeconds() + "|"
                + Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            using Form dialog = new()
            {
                Text = "Yetkili Şifre Kurtarma", Width = 680, Height = 460,
                StartPosition = FormStartPosition.CenterParent
            };
            FlowLayoutPanel panel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(15) };
            dialog.Controls.Add(panel);
            TextBox requestBox = AddTextRow("", false, true);
            requestBox.Text = request; requestBox.ReadOnly = true;
            Button copy = Button("Talep kodunu kopyala");
            panel.Controls.Add(copy);
            TextBox codeBox = AddTextRow("", false, true);
            TextBox password = AddTextRow("", true);
            TextBox confirm = AddTextRow("", true);
            Button reset = Button("Şifreyi sıfırla");
            panel.Controls.Add(reset);
            copy.Click += (_, _) => Clipboard.SetText(request);
            reset.Click += (_, _) =>
            {
                try
                {
                    if (DateTimeOffset.UtcNow >= expiry) { ModernMesaj.Show("Kodun süresi doldu. Yeni talep oluşturun."); return; }
                    if (password.Text.Length < 4 || password.Text != confirm.Text) { ModernMesaj.Show("En az 4 karakter ve eşleşen şifre girin."); return; }
                    using RSA rsa = RSA.Create();
                    rsa.ImportFromPem(KurtarmaAnahtari.PublicPem);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(request), Convert.FromBase64String(codeBox.Text.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) { ModernMesaj.Show("Kurtarma kodu geçersiz."); return; }
                    SifreKaydet(password.Text); yetkili = false; UpdateAdminFooter(); dialog.DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { ModernMesaj.Show(ex.Message); }
            };
            if (dialog.ShowDialog(Form.ActiveForm ?? this) == DialogResult.OK)
                ModernMesaj.Show("Şifre değiştirildi. Yeni şifrenizle giriş yapın.");
            TextBox AddTextRow(string label, bool secret = false, bool multi = false)
            {
                panel.Controls.Add(new Label { Text = label, AutoSize = true });
                TextBox value = new() { Width = 600, Height = multi ? 65 : 28, Multiline = multi, UseSystemPasswordChar = secret };
                panel.Controls.Add(value); return value;
            }
        }
        catch (Exception ex) { ModernMesaj.Show(ex.Message); }
    }

    private void YetkiliEkrani() => YetkiliPencere(false);
    private void YetkiliSifreDegistir()
    {
        if (yetkili) YetkiliPencere(true);
    }
    private void YetkiliPencere(bool change)
    {
        if (change && !yetkili) return;
        bool first = !File.Exists(SifreDosyasi);
        using Form dialog = new()
        {
            Text = change ? "Yetkili Şifresini Değiştir" : first ? "Yetkili Şifresi Oluştur" : "Yetkili Girişi",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Font,
            Font = new Font("Segoe UI", 11), ClientSize = new(440, change ? 390 : first ? 330 : 300), BackColor = Color.White, Icon = Icon
        };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(20) };
        dialog.Controls.Add(panel);
        panel.Controls.Add(new Label { Text = change ? "Mevcut ve yeni şifrenizi giriniz."
            : first ? "İlk kullanım için yetkili şifresi oluşturunuz." : "Yetkili işlemleri için şifrenizi giriniz.", AutoSize = true,
            Margin = new Padding(0, 0, 0, 12) });
        TextBox old = AddTextBox(first && !change ? "Yeni şifre" : "Mevcut şifre");
        TextBox? next = change ? AddTextBox("Yeni şifre") : null;
        TextBox? confirm = first || change ? AddTextBox("Yeni şifre tekrar") : null;
        CheckBox show = new() { Text = "Şifreyi göster", AutoSize = true };
        panel.Controls.Add(show);
        show.CheckedChanged += (_, _) =>
        {
            foreach (TextBox field in new[] { old, next!, confirm! })
                if (field != null) field.UseSystemPasswordChar = !show.Checked;
        };
        if (!first && !change)
        {
            LinkLabel forgot = new() { Text = "Şifremi unuttum", AutoSize = true };
            panel.Controls.Add(forgot);
            forgot.LinkClicked += (_, _) => { SifreKurtarma(); old.Clear(); old.Focus(); };
        }
        FlowLayoutPanel buttons = new() { Width = 390, Height = 50, WrapContents = false, Margin = new(0, 8, 0, 0) };
        panel.Controls.Add(buttons);
        Button submit = Button(change ? "Şifreyi değiştir" : first ? "Şifre oluştur" : "Giriş yap");
        submit.Width = 180; submit.BackColor = Color.FromArgb(21, 128, 61);
        Button cancel = Button("İptal");
        cancel.Width = 180; cancel.BackColor = Color.FromArgb(185, 28, 28); cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(submit); buttons.Controls.Add(cancel);
        dialog.AcceptButton = submit; dialog.CancelButton = cancel;
        dialog.KeyPreview = true;
        dialog.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Escape) return;
            e.Handled = e.SuppressKeyPress = true;
            dialog.DialogResult = DialogResult.Cancel;
        };
        TextBox AddTextBox(string label)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true });
            TextBox textBox = new() { Width = 380, UseSystemPasswordChar = true, Margin = new(0, 3, 0, 8) };
            panel.Controls.Add(textBox); return textBox;
        }
        // Enter moves to the next field; only the last field submits the form.
        foreach (TextBox field in new[] { old, next!, confirm! })
            if (field != null)
                field.KeyDown += (_, e) =>
                {
                    if (e.KeyCode != Keys.Enter) return;
                    e.SuppressKeyPress = true;
                    if (field == old && next != null) next.Focus();
                    else if (field != confirm && confirm != null) confirm.Focus();
                    else submit.PerformClick();
                };
        dialog.Shown += (_, _) => old.Focus();

        submit.Click += (_, _) =>
        {
            try
            {
                if ((!first || change) && !Dogrula(old.Text))
                {
                    ModernMesaj.Show(dialog, "Şifre yanlış.");
                    old.SelectAll();
                    old.Focus();
                    return;
                }
                if (first || change)
                {
                    string secret = change ? next!.Text : old.Text;
                    if (secret.Length < 4 || secret != confirm!.Text)
                    { ModernMesaj.Show(dialog, "En az 4 karakter ve eşleşen şifre girin."); return; }
                    SifreKaydet(secret);
                }
                dialog.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { ModernMesaj.Show(dialog, ex.Message); }
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (change) { ModernMesaj.Show(this, "Şifre değiştirildi."); return; }
        yetkili = true;
        UpdateAdminFooter();
        if ((currentPage is >= 1 and <= 9) || currentPage == 11)
        { pendingNavigation = null; OpenPage(currentPage); }
    }

    private void UpdateAdminFooter()
    {
        adminFooterButton.Text = yetkili ? "Yetkili Çıkışı" : "Yetkili Girişi";
        adminFooterButton.BackColor = yetkili ? Color.FromArgb(21, 128, 61) : Color.FromArgb(180, 83, 9);
        adminFooterStatus.Text = yetkili ? "Yetkili oturumu aktif" : "Yetkili oturumu kapalı";
        adminFooterStatus.ForeColor = yetkili ? Color.LightGreen : Color.LightGray;
    }

    private void AdminLogout()
    {
        if (pendingNavigation != null && !pendingNavigation())
            return;

        pendingNavigation = null;
        yetkili = false;
        UpdateAdminFooter();
        OpenPage();
    }

    internal static Label SideLabel(string text, int size = 10) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI", size, FontStyle.Bold),
        ForeColor = Color.FromArgb(30, 41, 59),
        Margin = new(0, 12, 0, 5)
    };
    internal static Button SideButton(string text, bool primary = false) => new()
    {
        Text = text,
        Width = 250,
        Height = 42,
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.FromArgb(226, 232, 240),
        ForeColor = primary ? Color.White : Color.FromArgb(30, 41, 59),
        Margin = new(0, 8, 0, 0),
        FlatAppearance = { BorderSize = 0 }
    };
}
