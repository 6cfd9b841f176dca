/*
 * Fetches the central rate and settings tables as JSON over HTTPS, stages them into a temporary
 * copy of the local SQLite database, checks cross-table links and the VAT (KDV) value there, and
 * only then hands the copy to Veritabani to replace the live data. The first-install import, the
 * full reset and the checkbox dialog all call FetchAsync and then Stage, either directly or
 * through Apply. The dialog first runs Stage in preview mode, repeatedly, to find which extra
 * sections the chosen ones depend on. Inside Stage, rows are written in ImportOrder and deleted in
 * its reverse.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace QUARITRO;

static class MerkeziAyarAktarimi
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply is not a success status and FetchAsync reports it
    /// as a failed fetch; each request gives up after 15 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// The six sections in this array are reached by index elsewhere (Sections[5] is Ayar), so
    /// reordering it changes which section those indexes select.
    /// </summary>
    private static readonly Section[] Sections =
    [
        new("Sinif", "Yapı türleri", ["Id"]),
        new("Bolge", "Bölge katsayıları", ["Ad"]),
        new("Hizmet", "Hizmet katsayıları", ["Ad"]),
        new("Oran", "Proje ücret oranları", ["Alan"]),
        new("Yineleme", "Yineleme katsayıları", ["Miktar"]),
        new("Ayar", "Genel ayarlar", ["Id"])
    ];
    private static readonly Section Group = new("Grup", "Yapı grupları", ["Ad"]);
    private static readonly Section Cost = new("Maliyet", "Birim maliyetler", ["Sinif", "Grup"]);
    /// <summary>
    /// Sinif and Grup come before Maliyet, whose key columns point at them, and Ayar comes last
    /// because its checks look at Sinif, Bolge, Hizmet and Maliyet; SectionLabels also lists labels
    /// in this order.
    /// </summary>
    private static readonly Section[] ImportOrder =
    [
        Sections[0], Group, Sections[1], Sections[2],
        Sections[3], Sections[4], Cost, Sections[5]
    ];

    /// <summary>
    /// The device needs either an online licence token or a stored registration id; both are sent,
    /// and either may be null in the JSON body. A 403 gets its own message, and any other non-2xx
    /// status gets a generic one.
    /// </summary>
    private static async Task<JsonDocument> FetchAsync()
    {
        string? online = OnlineLisansDepo.AnahtarGetir();
        string device = Lisans.Cihaz();
        string? requestId = ReadRegistrationId(device);
        if (string.IsNullOrWhiteSpace(online)
            && string.IsNullOrWhiteSpace(requestId))
            throw new InvalidOperationException(
                "Merkezi ayarlar için bu cihazın demo veya online "
                + "lisans kaydı bulunamadı.");
        string body = JsonSerializer.Serialize(new
        {
            product = "BO-000001",
            device,
            token = online,
            request_id = requestId
        });
        using StringContent content = new(body, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Client.PostAsync(
            Sunucu.Adres("https://lisans.vendor.example/windows_settings_api.php"), content);
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException(
                "Bu cihazın lisans merkezinde geçerli demo, online veya "
                + "hibrit lisans kaydı bulunamadı.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                "Lisans merkezinden ayarlar alınamadı.");
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Imports all eight sections with replace and firstInstall set and shows no UI; the backup
    /// string from Stage is discarded.
    /// </summary>
    internal static async Task IlkKurulumAyarlariniAlAsync()
    {
        using JsonDocument document = await FetchAsync()
            .ConfigureAwait(false);
        Stage(document.RootElement.GetProperty("settings"),
              ImportOrder.Select(section => section.Table).ToHashSet(),
              replace: true, preview: false, out _, firstInstall: true);
    }

    /// <summary>
    /// Replaces all eight sections with the central values after a Yes/No prompt; the prompt is
    /// skipped when firstInstall is true. It returns the string that Stage gets from
    /// Veritabani.YedekGeriYukle, or null if cancelled.
    /// </summary>
    internal static async Task<string?> ResetAsync(
        Form owner, bool firstInstall = false)
    {
        using JsonDocument document = await FetchAsync();
        // The owner form may have closed while the fetch was awaited, and showing a dialog on a
        // disposed form would throw.
        if (owner.IsDisposed)
            return null;
        JsonElement settings = document.RootElement.GetProperty("settings");
        if (!firstInstall
            && MessageBox.Show(owner,
                "Sekiz ayar bölümü lisans merkezindeki güncel değerlerle "
                + "değiştirilecek. Önce güvenlik yedeği alınacak.\n\n"
                + "Devam edilsin mi?",
                "Varsayılan değerlere dön",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return null;
        return Apply(settings,
                     ImportOrder.Select(section => section.Table)
                                .ToHashSet(), replace: true);
    }

    /// <summary>
    /// Shows a modal dialog of eight section checkboxes and then merges the confirmed sections
    /// without deleting existing rows (replace false).
    /// </summary>
    internal static async Task<string?> RunAsync(Form owner)
    {
        using JsonDocument document = await FetchAsync();
        if (owner.IsDisposed)
            return null;
        JsonElement settings = document.RootElement.GetProperty("settings");
        // This is display order only; the import still follows ImportOrder. The eight entries fill
        // the 4x2 grid.
        Section[] choices = [
            Sections[5], Sections[0], Group, Cost,
            Sections[3], Sections[1], Sections[2], Sections[4]];
        using Form menu = new()
        {
            Text = "Lisans merkezinden ayarları al",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(790, 230), MinimumSize = new(660, 240),
            MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false
        };
        Label note = new()
        {
            Text = "Aktarılacak bölümleri seçin.",
            Dock = DockStyle.Top, Height = 40,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new(12, 0, 0, 0)
        };
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2,
            Padding = new(8)
        };
        for (int column = 0; column < 4; column++)
            layout.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 25));
        for (int row = 0; row < 2; row++)
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Bottom, Height = 48,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new(8)
        };
        Button close = new()
        {
            Text = "Kapat", AutoSize = true,
            DialogResult = DialogResult.Cancel
        };
        Button apply = new()
        {
            Text = "Seçilen bölümleri al", AutoSize = true, Enabled = false
        };
        Dictionary<string, CheckBox> choiceBoxes = new();
        foreach (Section choice in choices)
        {
            CheckBox checkBox = new()
            {
                Text = choice.Label, Dock = DockStyle.Fill,
                Padding = new(8), Margin = new(4),
                BackColor = Color.FromArgb(228, 237, 247)
            };
            choiceBoxes.Add(choice.Table, checkBox);
            // Keeps the apply button disabled while nothing is ticked and shows the count in its
            // text, e.g. "(3)" with three boxes ticked.
            checkBox.CheckedChanged += (_, _) =>
            {
                int selectedCount = choiceBoxes.Values
                    .Count(item => item.Checked);
                apply.Enabled = selectedCount > 0;
                apply.Text = selectedCount > 0
                    ? $"Seçilen bölümleri al ({selectedCount})"
                    : "Seçilen bölümleri al";
            };
            layout.Controls.Add(checkBox);
        }
        HashSet<string>? confirmed = null;
        apply.Click += (_, _) =>
        {
            try
            {
                HashSet<string> initial = choiceBoxes
                    .Where(item => item.Value.Checked)
                    .Select(item => item.Key).ToHashSet();
                HashSet<string> requested = new(initial);
                HashSet<string> missing;
                // Grows the selection until a preview finds no broken links. For example, ticking
                // only Maliyet can report Sinif and Grup as broken; they are added and the preview
                // runs again. If a round reports only tables already requested, adding them cannot
                // help, so the loop stops with an error naming them.
                while ((missing = PreviewDependencies(settings, requested))
                    .Count > 0)
                {
                    int before = requested.Count;
                    requested.UnionWith(missing);
                    if (requested.Count == before)
                        throw new InvalidOperationException(
                            "Merkez şablonunda eksik veya uyumsuz "
                            + "bağlantılar var: "
                            + SectionLabels(missing));
                }
                HashSet<string> added = requested.Except(initial).ToHashSet();
                string message = "Seçilen bölümler: "
                    + SectionLabels(initial);
                if (added.Count > 0)
                    message += "\n\nBirlikte aktarılması gereken bölümler: "
                        + SectionLabels(added);
                message += "\n\nBu bölümler birlikte aktarılsın mı?";
                if (MessageBox.Show(menu, message,
                    "Ayar aktarımını onayla", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                    == DialogResult.Yes)
                {
                    // Stored for use after ShowDialog returns; setting DialogResult closes the
                    // modal form.
                    confirmed = requested;
                    menu.DialogResult = DialogResult.OK;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(menu, ex.Message,
                    "Merkezi ayar aktarımı");
            }
        };
        actions.Controls.Add(apply);
        actions.Controls.Add(close);
        menu.CancelButton = close;
        menu.Controls.Add(layout);
        menu.Controls.Add(actions);
        menu.Controls.Add(note);
        // Apply runs only after the dialog has closed with OK and a confirmed set; Close or Escape
        // yields null.
        return menu.ShowDialog(owner) == DialogResult.OK
            && confirmed != null ? Apply(settings, confirmed, false) : null;
    }

    /// <summary>
    /// Accepts table names in any order and ignores names that are not in ImportOrder.
    /// </summary>
    private static string SectionLabels(IEnumerable<string> tables) =>
        string.Join(", ", ImportOrder
            .Where(section => tables.Contains(section.Table))
            .Select(section => section.Label));

    /// <summary>
    /// Reads a DPAPI-protected JSON file that only the current Windows user can decrypt. It returns
    /// request_id only when the stored device matches the current one; a missing file, access
    /// error, decryption failure or bad JSON gives null.
    /// </summary>
    private static string? ReadRegistrationId(string device)
    {
        string path = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "GALNETEC", "IMO_V3", "Musteri", "kayit.dat");
        try
        {
            byte[] protectedData = File.ReadAllBytes(path);
            byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedData, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            return root.TryGetProperty("device", out JsonElement stored)
                && stored.GetString() == device
                && root.TryGetProperty("request_id", out JsonElement id)
                ? id.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException
            or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Central settings must hold exactly one Ayar row with a numeric, non-negative KDV; zero is
    /// accepted.
    /// </summary>
    private static decimal ReadCentralKdv(JsonElement settings)
    {
        if (settings.TryGetProperty("Ayar", out JsonElement rows)
            && rows.ValueKind == JsonValueKind.Array
            && rows.GetArrayLength() == 1
            && rows[0].TryGetProperty("KDV", out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDecimal(out decimal kdv)
            && kdv >= 0)
            return kdv;
        throw new InvalidOperationException(
            "Merkezdeki Genel Ayarlar kaydında geçerli KDV değeri bulunamadı.");
    }

    /// <summary>
    /// Reads the row with Id 1, which Upsert forces for every Ayar row. ExecuteScalar gives null
    /// when that row is missing and DBNull when KDV is NULL, and both are errors.
    /// </summary>
    private static decimal ReadKdv(SqliteConnection db,
                                   SqliteTransaction? tx = null)
    {
        using SqliteCommand command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT KDV FROM Ayar WHERE Id=1";
        object? value = command.ExecuteScalar();
        if (value == null || value == DBNull.Value)
            throw new InvalidOperationException(
                "Yerel Genel Ayarlar kaydında KDV değeri bulunamadı.");
        return Convert.ToDecimal(value,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Opens its own connection to the live database, so after YedekGeriYukle it sees the imported
    /// result rather than the draft.
    /// </summary>
    internal static decimal CurrentKdv()
    {
        using SqliteConnection db = Veritabani.BaglantiAc();
        return ReadKdv(db);
    }

    /// <summary>
    /// Runs a full staged import that is never committed and returns the sections whose links would
    /// be broken.
    /// </summary>
    private static HashSet<string> PreviewDependencies(
        JsonElement settings, HashSet<string> selected)
    {
        return Stage(settings, selected, false, true, out _);
    }

    private static string? Apply(JsonElement settings,
                                 HashSet<string> selected, bool replace)
    {
        Stage(settings, selected, replace, false, out string? backup);
        return backup;
    }

    /// <summary>
    /// Returns the broken sections in preview mode and an empty set after a committed import. The
    /// draft file is removed on every path.
    /// </summary>
    private static HashSet<string> Stage(JsonElement settings,
        HashSet<string> selected, bool replace, bool preview,
        out string? backup, bool firstInstall = false)
    {
        backup = null;
        // Read before any file work so a bad central KDV fails before a draft is created.
        decimal? centralKdv = selected.Contains("Ayar")
            ? ReadCentralKdv(settings) : null;
        string draft = Path.Combine(Path.GetTempPath(),
            "IMO_Merkezi_Ayar_" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // Veritabani.YedekAl must create the draft file, because ReadWrite mode does not
            // create a missing database.
            Veritabani.YedekAl(draft, firstInstall);
            SqliteConnectionStringBuilder builder = new();
            builder.DataSource = draft;
            builder.Mode = SqliteOpenMode.ReadWrite;
            // Without pooling the connection really closes at the end of the using block, so the
            // draft file can be handed to YedekGeriYukle and deleted.
            builder.Pooling = false;
            builder.ForeignKeys = false;
            using (SqliteConnection db = new(builder.ToString()))
            {
                db.Open();
                using SqliteTransaction tx = db.BeginTransaction();
                // In replace mode every ImportOrder table is emptied, Ayar first and Sinif last,
                // including tables that are not selected.
                if (replace)
                    foreach (Section section in Enumerable.Reverse(ImportOrder))
                    {
                        using SqliteCommand cmd = db.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = "DELETE FROM " + Quote(section.Table);
                        cmd.ExecuteNonQuery();
                    }
                foreach (Section section in
                    ImportOrder.Where(section => selected.Contains(section.Table)))
                {
                    // Each central Sinif id is also added to MaliyetSinif; INSERT OR IGNORE skips
                    // ids that are already present.
                    if (section.Table == "Sinif")
                        using (SqliteCommand cost = db.CreateCommand())
                        {
                            cost.Transaction = tx;
                            cost.CommandText =
                                "INSERT OR IGNORE INTO MaliyetSinif(Id) "
                                + "VALUES ($id)";
                            foreach (JsonElement row in
                                settings.GetProperty("Sinif").EnumerateArray())
                            {
                                cost.Parameters.Clear();
                                cost.Parameters.AddWithValue("$id",
                                    row.GetProperty("Id").GetInt32());
                                cost.ExecuteNonQuery();
                            }
                        }
                    foreach (JsonElement row in
                        settings.GetProperty(section.Table).EnumerateArray())
                        Upsert(db, tx, section, row);
                }
                (string Section, string Sql)[] checks =
                [
                    ("Sinif", "SELECT 1 FROM Maliyet m WHERE NOT EXISTS("
                        + "SELECT 1 FROM Sinif s WHERE s.Id=m.Sinif) UNION ALL "
                        + "SELECT 1 FROM Ayar a WHERE NOT EXISTS("
                        + "SELECT 1 FROM Sinif s WHERE s.Id=a.Sinif) LIMIT 1"),
                    ("Grup", "SELECT 1 FROM Maliyet m WHERE NOT EXISTS("
                        + "SELECT 1 FROM Grup g WHERE g.Ad=m.Grup) LIMIT 1"),
                    ("Bolge", "SELECT 1 FROM Ayar a WHERE NOT EXISTS("
                        + "SELECT 1 FROM Bolge b WHERE b.Ad=a.Bolge) LIMIT 1"),
                    ("Hizmet", "SELECT 1 FROM Ayar a WHERE NOT EXISTS("
                        + "SELECT 1 FROM Hizmet h WHERE h.Ad=a.Hizmet) LIMIT 1"),
                    ("Maliyet", "SELECT 1 FROM Ayar a WHERE NOT EXISTS("
                        + "SELECT 1 FROM Maliyet m WHERE m.Tutar>0 AND "
                        + "m.Sinif||m.Grup=a.VarsayilanGrup) LIMIT 1")
                ];
                HashSet<string> broken = new();
                foreach ((string tableName, string sql) in checks)
                {
                    using SqliteCommand check = db.CreateCommand();
                    check.Transaction = tx;
                    check.CommandText = sql;
                    if (check.ExecuteScalar() != null) broken.Add(tableName);
                }
                // A missing default group while Maliyet is imported without Ayar can be resolved
                // by also importing Ayar, so the blame moves to Ayar and the dependency loop adds
                // it.
                if (broken.Contains("Maliyet") && selected.Contains("Maliyet")
                    && !selected.Contains("Ayar")) {
                    broken.Remove("Maliyet"); broken.Add("Ayar");
                }
                // Runs in preview mode too, so a central KDV that does not land in the draft stops
                // the dialog's preview as well.
                if (centralKdv.HasValue
                    && ReadKdv(db, tx) != centralKdv.Value)
                    throw new InvalidOperationException(
                        "Lisans merkezindeki KDV değeri ayarlara yazılamadı.");
                // Returning before Commit lets the transaction be disposed uncommitted, so the
                // preview leaves no changes in the draft.
                if (preview) return broken;
                if (broken.Count > 0)
                    throw new InvalidOperationException(
                        "Aktarım için eksik veya uyumsuz bölümler: "
                        + SectionLabels(broken));
                tx.Commit();
            }
            // Only a committed draft reaches this point; the returned string is passed back as
            // backup and quoted in the error below.
            backup = Veritabani.YedekGeriYukle(draft, firstInstall);
            if (centralKdv.HasValue
                && CurrentKdv() != centralKdv.Value)
                throw new InvalidOperationException(
                    "KDV aktarımı doğrulanamadı. Güvenlik yedeği: " + backup);
            return new();
        }
        finally
        {
            // Runs on success, on preview return and on any exception.
            if (File.Exists(draft)) File.Delete(draft);
        }
    }

    /// <summary>
    /// Inserts one JSON row, or updates the row whose key columns match it. The row may only use
    /// column names that exist in the local table (compared case-insensitively) and must contain
    /// every key column; otherwise the section is reported as incompatible with this version.
    /// </summary>
    private static void Upsert(SqliteConnection db, SqliteTransaction tx,
                               Section section, JsonElement row)
    {
        HashSet<string> localColumns = new(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand pragma = db.CreateCommand())
        {
            pragma.Transaction = tx;
            pragma.CommandText = "PRAGMA table_info("
                + Quote(section.Table) + ")";
            using SqliteDataReader reader = pragma.ExecuteReader();
            while (reader.Read()) localColumns.Add(reader.GetString(1));
        }
        JsonProperty[] fields = row.EnumerateObject().ToArray();
        if (fields.Any(property => !localColumns.Contains(property.Name))
            || section.Keys.Any(key => !row.TryGetProperty(key, out _)))
            throw new InvalidOperationException(
                section.Label + " tablosu bu Windows sürümüyle uyumlu değil.");
        using SqliteCommand command = db.CreateCommand();
        command.Transaction = tx;
        for (int index = 0; index < fields.Length; index++)
        {
            var property = fields[index];
            // JSON 12 becomes long 12, 12.5 becomes double 12.5, and null becomes DB NULL.
            // Booleans, objects and arrays fall to the error arm.
            object? value = property.Value.ValueKind switch
            {
                JsonValueKind.Null => DBNull.Value,
                JsonValueKind.Number when property.Value
                    .TryGetInt64(out long whole) => whole,
                JsonValueKind.Number => property.Value.GetDouble(),
                JsonValueKind.String => property.Value.GetString(),
                _ => throw new InvalidOperationException(
                    "Merkezde geçersiz bir ayar değeri var.")
            };
            // The single local settings row is kept at Id 1 whatever id the server sends, which is
            // the row ReadKdv reads.
            if (section.Table == "Ayar" && property.Name == "Id")
                value = 1;
            command.Parameters.AddWithValue("$v" + index, value);
        }
        string[] names = fields.Select(field => Quote(field.Name))
            .ToArray();
        string[] values = fields.Select((_, index) => "$v" + index)
            .ToArray();
        // Key columns are left out of the SET list. For a Bolge row with Ad and one other column
        // C, the statement is INSERT INTO "Bolge" ("Ad","C") VALUES ($v0,$v1) ON CONFLICT ("Ad")
        // DO UPDATE SET "C"=excluded."C". A row that has only key columns gets DO NOTHING.
        string[] updates = fields.Where(field => !section.Keys.Contains(
                field.Name))
            .Select(field => Quote(field.Name) + "=excluded."
                + Quote(field.Name)).ToArray();
        command.CommandText = $"INSERT INTO {Quote(section.Table)} "
            + $"({string.Join(",", names)}) VALUES ({string.Join(",", values)}) "
            + $"ON CONFLICT ({string.Join(",", section.Keys.Select(Quote))}) "
            + (updates.Length == 0 ? "DO NOTHING"
                : "DO UPDATE SET " + string.Join(",", updates));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any inner quote, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string name) =>
        "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Keys are the columns used as the ON CONFLICT target in Upsert, and Upsert requires every
    /// incoming row to contain them.
    /// </summary>
    private sealed record Section(string Table, string Label, string[] Keys);
}
