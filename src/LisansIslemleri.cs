/*
 * Adds a license renewal button to a form and, when clicked, opens a modal dialog that loads the
 * offered packages and any bank payment details from one JSON endpoint, then lets the user submit
 * one package. RequestAsync serves both calls: without a package it lists, and with one it
 * submits. It turns HTTP failures into InvalidOperationException, whose message the dialog shows
 * in its status label. The dialog's Shown and send Click handlers share the busy and pending
 * flags, which, with the current selection, decide whether sending is enabled. ShowBanks fills and
 * reveals the bank panel only when the list reply carries a non-empty banks array.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace QUARITRO;

static class LisansIslemleri
{
    /// <summary>
    /// The button is given this Name so that DugmeEkle can search the form for it and skip adding a
    /// second one.
    /// </summary>
    private const string ButtonName = "LisansIslemleriDugmesi";
    /// <summary>
    /// One client is shared by every dialog. With redirects off, a 3xx reply is not followed and
    /// falls into the generic failure branch of RequestAsync. A request taking longer than 15
    /// seconds throws, and the dialog's catch blocks show that message.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// One offered package. Cents is null when the server sent no price. Quote is sent back
    /// unchanged on submit.
    /// </summary>
    private sealed record Package(int Id, string Name, int Days, int? Cents, string Quote)
    {
        private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
        /// <summary>
        /// Price is shown in Turkish format, for example Cents 125000 becomes 1250m and prints as
        /// "1.250,00 TL". A null price shows the ask-your-administrator text instead.
        /// </summary>
        internal string Display => $"{Name} · {Days} gün · " + (Cents is { } price ? (price / 100m).ToString("N2", Turkish) + " TL" : "Ücret için yöneticinize danışın");
        /// <summary>
        /// The ListBox holds Package objects and shows each item's ToString, so this is what the
        /// user sees.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// Posts a list or submit request and returns the parsed reply body, which the caller must
    /// dispose.
    /// </summary>
    private static async Task<JsonDocument> RequestAsync(Package? package = null)
    {
        // list is a status poll; submit is an explicit user
        // action and is the only operation that can create a pending request.
        string action = package is null ? "list" : "submit";
        // System.Text.Json writes null members by default, so a list request still sends
        // package_id and quote, as nulls.
        string body = JsonSerializer.Serialize(new
        {
            action,
            product = "BO-000001",
            device = Lisans.Cihaz(),
            token = OnlineLisansDepo.AnahtarGetir(),
            package_id = package?.Id,
            quote = package?.Quote,
            request_id = MusteriKimligi.KayitNo()
        });
        using StringContent content = new(body, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Client.PostAsync(Sunucu.Adres("https://license.example/windows_renewal_api.php"), content);
        // A 403 reply gets a fixed message: the customer record must be approved, or this
        // computer's online or hybrid license must be active.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Paket talebi için müşteri kaydınızın onaylanmış ya da bu bilgisayarın online / hibrit lisansının aktif olması gerekir.");
        }
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            using JsonDocument error = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The server's message field is shown when present; otherwise a fixed retry hint is
            // shown.
            throw new InvalidOperationException(error.RootElement.TryGetProperty("message", out JsonElement message) ? message.GetString() : "Talep gönderilemedi. Paketleri tekrar açın.");
        }
        // Any other non-2xx status, including unfollowed redirects, gets one generic unreachable
        // message.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Lisans hizmetine ulaşılamadı. Daha sonra tekrar deneyin.");
        }

        // A malformed body makes Parse throw JsonException, which the dialog's catch blocks
        // display like any other error.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Builds the dialog and blocks in ShowDialog until it closes; the using disposes the form and
    /// its child controls.
    /// </summary>
    private static void OpenRenewal(Form owner)
    {
        using Form dialog = new()
        {
            Text = "GALNETEC · Lisans Uzatma",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(680, 520),
            MinimumSize = new Size(520, 420),
            Font = new Font("Segoe UI", 10F),
            BackColor = Color.FromArgb(239, 244, 250)
        };

        // Five rows: a 40 px header, then the package list and bank panel splitting the remaining
        // height 45 to 55, then a 46 px status row and a 48 px button row.
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20),
            ColumnCount = 1,
            RowCount = 5
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        Label header = new()
        {
            Text = "Lisans uzatma paketleri",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 15F, FontStyle.Bold)
        };
        ListBox packages = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
        // Hidden until ShowBanks adds cards, so the row stays empty when there are no banks.
        FlowLayoutPanel banks = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Visible = false };
        Label status = new() { Dock = DockStyle.Fill, Text = "Paketler yükleniyor…", TextAlign = ContentAlignment.MiddleLeft };
        // RightToLeft places close, added first, at the right edge, with send to its left.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // DialogResult Cancel makes a click close the modal dialog without extra code.
        Button close = new() { Text = "Kapat", Height = 38, AutoSize = true, DialogResult = DialogResult.Cancel };
        Button send = new()
        {
            Text = "Uzatma talebi gönder",
            Height = 38,
            AutoSize = true,
            Enabled = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(24, 88, 189),
            ForeColor = Color.White,
            UseVisualStyleBackColor = false
        };
        buttons.Controls.AddRange([close, send]);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(packages, 0, 1);
        layout.Controls.Add(banks, 0, 2);
        layout.Controls.Add(status, 0, 3);
        layout.Controls.Add(buttons, 0, 4);
        dialog.Controls.Add(layout);
        dialog.CancelButton = close;

        // busy starts true so a selection made before the list loads cannot enable send. pending
        // mirrors the server's answer that a request is awaiting approval.
        bool busy = true;
        bool pending = false;
        // Yalnızca bekleyen talep yokken seçili paket göndermeyi açar.
        packages.SelectedIndexChanged += (_, _) =>
            send.Enabled = !busy && !pending && packages.SelectedItem is Package;
        // Lisans uzatma / satın alma önerileri ekranı açılınca yüklenir.
        dialog.Shown += async (_, _) =>
        {
            try
            {
                using JsonDocument document = await RequestAsync();
                // The dialog may have been closed during the await; returning here avoids touching
                // disposed controls. The finally block is still guarded.
                if (dialog.IsDisposed) return;
                JsonElement root = document.RootElement;
                // GetProperty throws KeyNotFoundException when a field is missing, and the catch
                // shows that message. Packages added before the failure stay in the list.
                pending = root.GetProperty("pending").GetBoolean();
                foreach (JsonElement item in root.GetProperty("packages").EnumerateArray())
                {
                    JsonElement price = item.GetProperty("price_cents");
                    packages.Items.Add(new Package(
                        item.GetProperty("id").GetInt32(),
                        item.GetProperty("name").GetString() ?? "",
                        item.GetProperty("days").GetInt32(),
                        price.ValueKind == JsonValueKind.Null ? null : price.GetInt32(),
                        item.GetProperty("quote").GetString() ?? ""));
                }

                // first_sale is optional; only a literal JSON true switches the texts to purchase
                // wording.
                bool purchase = root.TryGetProperty("first_sale", out JsonElement first) && first.ValueKind == JsonValueKind.True;
                if (purchase)
                {
                    dialog.Text = "GALNETEC · Lisans Satın Al";
                    header.Text = "Lisans satın alma paketleri";
                    send.Text = "Satın alma talebi gönder";
                }
                // Ödeme bilgileri: IBAN kartlarını göster.
                if (root.TryGetProperty("banks", out JsonElement bankList)
                    && bankList.ValueKind == JsonValueKind.Array && bankList.GetArrayLength() > 0)
                {
                    ShowBanks(banks, bankList);
                }
                // Status precedence: a pending request first, then an empty package list, then the
                // purchase or renewal prompt.
                status.Text = pending
                    ? "Onay bekleyen bir talebiniz var."
                    : (packages.Items.Count == 0
                        ? "Bu ürün için etkin paket bulunamadı."
                        : (purchase ? "Paketi seçin; talebiniz onaylanınca lisansınız açılır." : "Göndermek istediğiniz paketi seçin."));
            }
            catch (Exception error)
            {
                if (!dialog.IsDisposed) status.Text = error.Message;
            }
            finally
            {
                busy = false;
                // SelectedIndexChanged may have fired while busy was still true, so the enabled
                // state is recomputed once loading ends, whether it succeeded or failed.
                if (!dialog.IsDisposed) send.Enabled = !pending && packages.SelectedItem is Package;
            }
        };

        send.Click += async (_, _) =>
        {
            // The flags and selection are checked again at click time, and the selected item is
            // captured as a Package for the request.
            if (busy || pending || packages.SelectedItem is not Package item) return;
            busy = true;
            send.Enabled = false;
            // Close is disabled while submitting so the dialog stays open until the reply is
            // handled.
            close.Enabled = false;
            status.Text = "Talep gönderiliyor…";
            try
            {
                using JsonDocument document = await RequestAsync(item);
                if (dialog.IsDisposed) return;
                // Only a status of "pending" counts as accepted. Any other value leaves pending
                // false, shows the not-verified text, and lets the finally block re-enable
                // sending.
                pending = document.RootElement.GetProperty("status").GetString() == "pending";
                status.Text = pending
                    ? "Talebiniz gönderildi. Yönetici onayı bekleniyor; ödemeyi aşağıdaki hesaba yapabilirsiniz."
                    : "Talep doğrulanamadı.";
            }
            catch (Exception error)
            {
                if (!dialog.IsDisposed) status.Text = error.Message;
            }
            finally
            {
                busy = false;
                if (!dialog.IsDisposed)
                {
                    close.Enabled = true;
                    // After a successful submit, pending is true and sending stays off for the
                    // rest of this dialog.
                    send.Enabled = !pending && packages.SelectedItem is Package;
                }
            }
        };

        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Ödeme bilgileri: her hesap bir kart olarak — banka ve şube, alıcı, IBAN
    /// (kopyala düğmesiyle) ve açıklama notu.
    /// </summary>
    private static void ShowBanks(FlowLayoutPanel panel, JsonElement banks)
    {
        // Returns "" for missing or non-string fields, so card texts never contain null.
        static string Get(JsonElement b, string name) =>
            b.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        panel.Controls.Add(new Label
        {
            Text = "Ödeme bilgileri",
            AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Margin = new Padding(0, 8, 0, 2)
        });
        panel.Controls.Add(new Label
        {
            Text = "Ödemeyi aşağıdaki hesaba yapıp açıklamaya firma adınızı yazın.",
            AutoSize = true,
            ForeColor = Color.FromArgb(81, 98, 125),
            Margin = new Padding(0, 0, 0, 4)
        });

        foreach (JsonElement bank in banks.EnumerateArray())
        {
            string iban = Get(bank, "iban");
            string branch = Get(bank, "branch");
            string note = Get(bank, "note");

            FlowLayoutPanel card = new()
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                BackColor = Color.White,
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 3, 0, 5)
            };
            // For example, bank "A", empty branch and owner "B" give "A  —  B" with no " · " part.
            // MaximumSize 580 by 0 wraps long text at 580 px with unlimited height.
            card.Controls.Add(new Label
            {
                Text = Get(bank, "bank") + (branch.Length > 0 ? " · " + branch : "") + "  —  " + Get(bank, "owner"),
                AutoSize = true,
                MaximumSize = new Size(580, 0),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            });

            FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            TextBox text = new()
            {
                Text = iban,
                ReadOnly = true,
                Width = 340,
                Font = new Font("Consolas", 10.5F),
                BorderStyle = BorderStyle.FixedSingle
            };
            Button copy = new() { Text = "IBAN kopyala", AutoSize = true, Height = 30 };
            copy.Click += (_, _) =>
            {
                try
                {
                    // Spaces are removed before copying, so "AB12 3456" is copied as "AB123456".
                    System.Windows.Forms.Clipboard.SetText(iban.Replace(" ", ""));
                    // The button keeps this text for as long as the card exists.
                    copy.Text = "Kopyalandı ✓";
                }
                catch (ExternalException)
                {
                    // If the clipboard cannot be set, the IBAN text is focused and selected so the
                    // user can copy it by hand.
                    text.Focus();
                    text.SelectAll();
                }
            };
            row.Controls.AddRange([text, copy]);
            card.Controls.Add(row);

            if (note.Length > 0)
            {
                card.Controls.Add(new Label
                {
                    Text = note,
                    AutoSize = true,
                    MaximumSize = new Size(580, 0),
                    ForeColor = Color.FromArgb(81, 98, 125),
                    Margin = new Padding(0, 4, 0, 0)
                });
            }
            panel.Controls.Add(card);
        }
        // Shown only after all cards are added.
        panel.Visible = true;
    }

    /// <summary>
    /// Lisans Uzatma butonunun kendisi. Çağıran form bunu istediği alanda
    /// konumlandırabilir; DugmeEkle ise formun altına yapışık bir şerit olarak ekler.
    /// </summary>
    internal static Button UzatmaDugmesiOlustur(Form owner)
    {
        Button button = new()
        {
            Name = ButtonName,
            Text = "Lisans Uzatma",
            Height = 42,
            AutoSize = true,
            Padding = new Padding(10, 0, 10, 0),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(20, 40, 68),
            BackColor = Color.FromArgb(229, 237, 249),
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        // Each click opens a new modal dialog owned by the form passed in here.
        button.Click += (_, _) => OpenRenewal(owner);
        return button;
    }

    /// <summary>
    /// Lisans uzatma butonunu formun altında bir şerit olarak yapışık tutar
    /// (uygulama isterse kendi yerine de koyabilir — UzatmaDugmesiOlustur).
    /// </summary>
    internal static void DugmeEkle(Form ekran)
    {
        // The search is recursive, so a button the caller placed inside any nested container also
        // stops a second one from being added.
        if (ekran.Controls.Find(ButtonName, true).Length > 0) return;

        Button button = UzatmaDugmesiOlustur(ekran);
        button.Dock = DockStyle.Bottom;
        ekran.Controls.Add(button);
        // Docking is laid out from the back of the z-order, so sending the strip to the back gives
        // it the form's bottom edge before other docked controls. For example, a Fill-docked panel
        // then ends above the strip instead of under it.
        button.SendToBack();
    }
}
