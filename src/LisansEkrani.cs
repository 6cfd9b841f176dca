namespace QUARITRO;

internal sealed class LisansEkrani : Form
{
    internal LisansEkrani()
    {
        Text = "GALNETEC · Lisans İşlemleri";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(750, 650);
        MinimumSize = new(535, 460);
        Font = new("Segoe UI", 10F);
        BackColor = Color.FromArgb(239, 244, 250);

        Color navy = Color.FromArgb(20, 40, 68), blue = Color.FromArgb(24, 88, 189), muted = Color.FromArgb(70, 94, 123), surface = Color.White, secondary = Color.FromArgb(229, 237, 249);
        var header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = navy };
        header.Controls.Add(new Label { Text = "GALNETEC / İMO PROJE V3.0", ForeColor = Color.FromArgb(191, 213, 244), AutoSize = true, Location = new(22, 12) });
        header.Controls.Add(new Label { Text = "Lisans İşlemleri", ForeColor = Color.White, Font = new("Segoe UI", 18F, FontStyle.Bold), AutoSize = true, Location = new(20, 34) });
        var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new(20, 12, 20, 12) };
        rows.ColumnStyles.Add(new(SizeType.Percent, 100F));
        Controls.Add(rows);
        Controls.Add(header);

        TableLayoutPanel summary;
        Label status, owner, type, expiry, connection, offlineNote, codeLabel;
        TextBox verification, device, code;
        Button details, activate, offlineCodeToggle, portal, check, enroll, close;
        Action<bool> showVerifyLabel, showVerify, showVerifyCopy, showEnroll, showOfflineNote, showDeviceLabel, showDevice, showOfflineActions, showCodeLabel, showCode, showPortal;
        ColumnStyle offlineToggleColumn, offlineActivateColumn;
        bool detailsExpanded, offlineCodeExpanded, busy, closing, openedValid;
        DateTimeOffset? lastVerifiedHere;
        System.Windows.Forms.Timer retry;
        System.ComponentModel.Container components;

        Action<bool> AddRow(Control control, int height)
        {
            int row = rows.RowCount++;
            rows.RowStyles.Add(new(SizeType.Absolute, height));
            control.Dock = DockStyle.Fill;
            control.Margin = new(0, 3, 0, 3);
            rows.Controls.Add(control, 0, row);
            return visible => { control.Visible = visible; rows.RowStyles[row].Height = visible ? height : 0; };
        }
        Label Lbl(string text, bool bold = false) => new() { Text = text, ForeColor = bold ? navy : muted, AutoEllipsis = true, Font = new("Segoe UI", 10F, bold ? FontStyle.Bold : FontStyle.Regular), TextAlign = ContentAlignment.MiddleLeft };
        Button Btn(string text, bool primary = false) => new() { Text = text, Height = 42, AutoSize = true, Padding = new(10, 0, 10, 0), ForeColor = primary ? Color.White : navy, BackColor = primary ? blue : secondary, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false, Font = new("Segoe UI", 10F, FontStyle.Bold), FlatAppearance = { BorderSize = 0 } };
        Label summaryValue(string title, int column, int row)
        {
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = surface, ColumnCount = 1, RowCount = 2, Padding = new(10, 3, 10, 3), Margin = new(3) };
            card.RowStyles.Add(new(SizeType.Absolute, 21F));
            card.RowStyles.Add(new(SizeType.Percent, 100F));
            var caption = Lbl(title); caption.Dock = DockStyle.Fill;
            var value = Lbl("—", true); value.Dock = DockStyle.Fill; value.AccessibleName = title;
            card.Controls.Add(caption, 0, 0); card.Controls.Add(value, 0, 1);
            summary.Controls.Add(card, column, row);
            return value;
        }
        void Present((bool Valid, int DaysRemaining, string Message) current, string? message = null)
        {
            bool networkAvailable = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            bool manual = LisansEkrani.IsManualLicense();
            bool downChecked = manual || DemoSunucu.Cevrimdisi || !networkAvailable || OnlineLisansYonetici.Cevrimdisi;
            bool onlineOrHybrid = !manual && !Lisans.DemoModu && OnlineLisansYonetici.Aktif;
            bool clockProblem = LisansEkrani.IsClockRolledBack(current);
            bool downCodePossible = Lisans.OfflineKodGirilebilir || Lisans.OfflineGecisGirilebilir || clockProblem;
            string localVerificationNumber = OnlineLisansYonetici.DogrulamaNo;
            bool hasLocalVerificationNumber = !string.IsNullOrEmpty(localVerificationNumber);
            bool hasOfflineAuthorization = DemoSunucu.OfflineYetki.HasValue;
            rows.SuspendLayout();
            status.Text = (message ?? current.Message).Replace("revoked", "İptal edildi").Replace("suspended", "Askıya alındı").Replace("denied", "Yetki reddedildi");
            status.BackColor = current.Valid ? Color.FromArgb(228, 247, 236) : Color.FromArgb(255, 240, 227);
            status.ForeColor = current.Valid ? Color.FromArgb(18, 92, 55) : Color.FromArgb(118, 68, 19);
            owner.Text = Lisans.LisansSahibi();
            type.Text = manual ? "Tamamen offline" : Lisans.DemoModu ? "Demo" : OnlineLisansYonetici.LisansTuru.ToLowerInvariant() switch
            {
                "hybrid" => "Hibrit",
                "online" => "Online",
                "offline" => "Offline",
                _ => hasOfflineAuthorization ? "Offline" : "—"
            };
            expiry.Text = onlineOrHybrid && current.Valid ? $"{FormatDate(OnlineLisansYonetici.Bitis)} · {current.DaysRemaining} gün" : current.Valid ? $"{current.DaysRemaining} gün kaldı" : "—";
            connection.Text = manual ? "İmzalı lisans kodu" : !downChecked ? (lastVerifiedHere is { } at ? "Son kontrol " + at.ToLocalTime().ToString("HH:mm") : "Merkezi kontrol") : onlineOrHybrid && current.Valid && OnlineLisansYonetici.Cevrimdisi ? "Çevrimdışı doğrulandı" : "Merkezi bağlantı kullanılamıyor";
            verification.Text = localVerificationNumber;
            showVerifyLabel(hasLocalVerificationNumber);
            showVerify(hasLocalVerificationNumber);
            showVerifyCopy(hasLocalVerificationNumber);
            showEnroll(!current.Valid && networkAvailable && !manual && !hasOfflineAuthorization);
            details.Text = detailsExpanded ? "Lisans ayrıntılarını gizle" : "Lisans ayrıntılarını göster";
            offlineNote.Text = onlineOrHybrid && current.Valid && OnlineLisansYonetici.Cevrimdisi
                ? "Çevrimdışı kullanım sonu (yerel saat): " + FormatDate(Math.Min(OnlineLisansYonetici.OfflineBitis, OnlineLisansYonetici.Bitis))
                : manual ? "İmzalı lisans bu bilgisayarda doğrulanır."
                : downChecked ? "İnternet geldiğinde Lisans Kontrolü ile merkezi doğrulamayı yeniden deneyin."
                : "Cihaz kodunu teknik destekle paylaşabilirsiniz.";
            showOfflineNote(detailsExpanded);
            showDeviceLabel(detailsExpanded);
            showDevice(detailsExpanded);
            bool offlineToggleVisible = detailsExpanded && downCodePossible;
            bool offlineCodeVisible = offlineToggleVisible && offlineCodeExpanded;
            showOfflineActions(offlineToggleVisible);
            offlineToggleColumn.Width = offlineCodeVisible ? 55 : 100;
            offlineActivateColumn.Width = offlineCodeVisible ? 45 : 0;
            activate.Visible = offlineCodeVisible;
            offlineCodeToggle.Enabled = !busy && offlineToggleVisible;
            offlineCodeToggle.Text = offlineCodeExpanded ? "Offline kod alanını gizle" : clockProblem ? "Offline kod gir" : Lisans.OfflineGecisGirilebilir ? "Offline geçiş kodu gir" : "Offline lisans kodu gir";
            codeLabel.Text = clockProblem ? "İmzalı lisans aktivasyon veya saat düzeltme kodu" : "İmzalı lisans aktivasyon kodu";
            showCodeLabel(offlineCodeVisible);
            showCode(offlineCodeVisible);
            bool canRepurchaseDemo = Lisans.DemoModu && MusteriKimligi.KayitNo().Length > 0;
            portal.Text = Lisans.DemoModu ? "Lisans Satın Al" : "Lisans Uzatma";
            showPortal(networkAvailable && !manual && (canRepurchaseDemo || (!downChecked && !Lisans.DemoModu)));
            activate.Enabled = !busy && offlineCodeVisible;
            rows.ResumeLayout();
        }
        async Task ProcessAsync(bool request, bool automatic = false)
        {
            if (busy || closing || IsDisposed) return;
            busy = true;
            retry.Stop();
            check.Enabled = enroll.Enabled = activate.Enabled = close.Enabled = false;
            string? automaticMessage = null;
            try
            {
                if (request && !Lisans.Merkezi && ModernMesaj.Show(this,"Merkezi lisansa geçişten sonra eski manuel lisansa geri dönülemez. Devam edilsin mi?","Merkezi lisans",MessageBoxButtons.YesNo,MessageBoxIcon.None,MessageBoxDefaultButton.Button1)!=DialogResult.Yes) return;
                bool authorized;
                if (!request && LisansEkrani.IsManualLicense())
                {
                    if (!automatic && Lisans.OfflineGecisGirilebilir) await DemoSunucu.Guncelle();
                    authorized = Lisans.Kontrol().Item1;
                    if (!automatic && authorized) automaticMessage = "İmzalı offline lisans bu bilgisayarda doğrulandı.";
                }
                else if (!automatic && request)
                {
                    status.Text = "Lisans kontrol ediliyor…";
                    authorized = await Lisans.MerkeziKontrol(request);
                    if (authorized && !OnlineLisansYonetici.Cevrimdisi) lastVerifiedHere = DateTimeOffset.Now;
                    if (!authorized&&!string.IsNullOrWhiteSpace(OnlineLisansYonetici.Mesaj)) automaticMessage = OnlineLisansYonetici.Mesaj;
                }
                else
                {
                    if (!automatic) status.Text = "Lisans kontrol ediliyor…";
                    await DemoSunucu.Guncelle();
                    authorized = DemoSunucu.Onay && !DemoSunucu.YillikLisansVar ? Lisans.Kontrol().Item1 : await Lisans.OtomatikKontrol();
                    if (!automatic&&authorized&& Lisans.Merkezi && OnlineLisansYonetici.Aktif && !OnlineLisansYonetici.Cevrimdisi) lastVerifiedHere = DateTimeOffset.Now;
                    if (!automatic&&!authorized)
                    {
                        string serverMessage = DemoSunucu.YillikLisansVar ? OnlineLisansYonetici.Mesaj : DemoSunucu.Mesaj;
                        if (!string.IsNullOrWhiteSpace(serverMessage)) automaticMessage = serverMessage;
                    }
                }
                if (closing || IsDisposed) return;
                var refreshed = Lisans.Kontrol();
                Present(refreshed, automaticMessage);
                if (!openedValid&&authorized&&refreshed.Item1) { DialogResult = DialogResult.OK; Close(); }
            }
            catch (Exception exception) { if (!closing && !IsDisposed) { if (automatic) Present(Lisans.Kontrol()); else ModernMesaj.Show(this,exception.Message,"Bilgilendirme",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1); } }
            finally
            {
                busy = false;
                if (!closing && !IsDisposed) { check.Enabled = enroll.Enabled = close.Enabled = true; bool codePossible = CanEnterOfflineCode(); activate.Enabled = codePossible; offlineCodeToggle.Enabled = detailsExpanded && codePossible; retry_OnlineAuthorizationRetry(); }
            }
            void retry_OnlineAuthorizationRetry() { if (closing || IsDisposed || Lisans.Kontrol().Item1) return; retry.Interval = string.IsNullOrEmpty(OnlineLisansYonetici.DogrulamaNo) ? 60000 : 5000; retry.Start(); }
        }

        status = Lbl("", true);
        status.Padding = new(12, 4, 12, 4);
        status.AccessibleName = "Lisans durumu";
        AddRow(status, 74);
        summary = new TableLayoutPanel { ColumnCount = 2, RowCount = 2 };
        summary.ColumnStyles.Add(new(SizeType.Percent, 50F)); summary.ColumnStyles.Add(new(SizeType.Percent, 50F));
        summary.RowStyles.Add(new(SizeType.Percent, 50F)); summary.RowStyles.Add(new(SizeType.Percent, 50F));
        owner = summaryValue("", 0, 0);
        type = summaryValue("", 1, 0);
        expiry = summaryValue("", 0, 1);
        connection = summaryValue("", 1, 1);
        AddRow(summary, 136);

        check = Btn("", true);
        details = Btn("");
        close = Btn("");
        close.DialogResult = DialogResult.Cancel;
        close.BackColor = Color.FromArgb(217, 228, 244);
        var buttonRow = new TableLayoutPanel { ColumnCount = 3, RowCount = 1 };
        buttonRow.ColumnStyles.Add(new(SizeType.Percent, 32F)); buttonRow.ColumnStyles.Add(new(SizeType.Percent, 45F)); buttonRow.ColumnStyles.Add(new(SizeType.Percent, 23F));
        buttonRow.RowStyles.Add(new(SizeType.Percent, 100F));
        foreach (Button action in new[] { check, details, close }) { action.Dock = DockStyle.Fill; action.AutoSize = false; action.Padding = new(4, 0, 4, 0); action.Margin = new(3, 3, 3, 3); buttonRow.Controls.Add(action); }
        AddRow(buttonRow, 58);
        CancelButton = close;
        portal = LisansIslemleri.UzatmaDugmesiOlustur(this);
        showPortal = AddRow(portal, 46);

        var verificationLabel = Lbl("Sunucu tarafından verilen doğrulama numarası", true);
        verification = new TextBox { ReadOnly = true, BackColor = surface, AccessibleName = "Doğrulama numarası" };
        var verificationCopy = Btn("Numarayı kopyala");
        enroll = Btn("");
        showVerifyLabel = AddRow(verificationLabel, 28);
        showVerify = AddRow(verification, 34);
        showVerifyCopy = AddRow(verificationCopy, 46);
        showEnroll = AddRow(enroll, 46);
        offlineNote = Lbl(""); showOfflineNote = AddRow(offlineNote, 48);

        var deviceLabel = Lbl("Bilgisayar kodu", true);
        device = new TextBox { Text = Lisans.Cihaz(), ReadOnly = true, BackColor = surface, Font = new("Consolas", 10F), AccessibleName = "Bilgisayar kimliği" };
        var copyDevice = Btn("⧉", false); copyDevice.AccessibleName = "Bilgisayar kodunu kopyala"; copyDevice.Font = new("Segoe MDL2 Assets", 12F); copyDevice.AutoSize = false; copyDevice.Padding = Padding.Empty; copyDevice.Margin = new(6, 0, 0, 0); copyDevice.Dock = DockStyle.Fill;
        device.Dock = DockStyle.Fill; device.Margin = new(0, 3, 0, 0);
        var deviceRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1 };
        deviceRow.ColumnStyles.Add(new(SizeType.Percent, 100F)); deviceRow.ColumnStyles.Add(new(SizeType.Absolute, 42F)); deviceRow.RowStyles.Add(new(SizeType.Percent, 100F));
        deviceRow.Controls.Add(device, 0, 0); deviceRow.Controls.Add(copyDevice, 1, 0);
        showDeviceLabel = AddRow(deviceLabel, 27);
        showDevice = AddRow(deviceRow, 38);

        offlineCodeToggle = Btn("");
        codeLabel = Lbl("İmzalı lisans aktivasyon kodu", true);
        code = new TextBox { Multiline = true, MaxLength = 8192, ScrollBars = ScrollBars.Vertical, AccessibleName = "Lisans aktivasyon kodu" };
        activate = Btn("Offline lisansı etkinleştir", true);
        var actionRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1 };
        offlineToggleColumn = new ColumnStyle(SizeType.Percent, 100F);
        offlineActivateColumn = new ColumnStyle(SizeType.Percent, 0F);
        actionRow.ColumnStyles.Add(offlineToggleColumn); actionRow.ColumnStyles.Add(offlineActivateColumn); actionRow.RowStyles.Add(new(SizeType.Percent, 100F));
        foreach (Button action in new[] { offlineCodeToggle, activate }) { action.AutoSize = false; action.Dock = DockStyle.Fill; action.Margin = new(3); }
        actionRow.Controls.Add(offlineCodeToggle, 0, 0); actionRow.Controls.Add(activate, 1, 0);
        showOfflineActions = AddRow(actionRow, 52);
        showCodeLabel = AddRow(codeLabel, 27);
        showCode = AddRow(code, 78);

        components=new System.ComponentModel.Container();
        retry=new System.Windows.Forms.Timer(components);
        new ToolTip(components).SetToolTip(copyDevice, "Bilgisayar kodunu kopyala");
        busy = false;
        closing = false;
        detailsExpanded = false;
        offlineCodeExpanded = false;
        openedValid = Lisans.Kontrol().Item1;
        lastVerifiedHere = null;

        close.Click += (_, _) => Close();
        details.Click += (_, _) => { detailsExpanded = !detailsExpanded; if (!detailsExpanded) offlineCodeExpanded = false; Present(Lisans.Kontrol()); };
        copyDevice.Click += (_, _) => CopyText(device.Text);
        verificationCopy.Click += (_, _) => CopyText(verification.Text);
        check.Click += async (_, _) => await ProcessAsync(false);
        enroll.Click += async (_, _) => await ProcessAsync(true);
        offlineCodeToggle.Click += (_, _) =>
        {
            if (busy || !detailsExpanded || !CanEnterOfflineCode()) return;
            offlineCodeExpanded = !offlineCodeExpanded;
            Present(Lisans.Kontrol());
            if (offlineCodeExpanded) code.Focus();
        };
        activate.Click += (_, _) =>
        {
            if (busy || !detailsExpanded || !CanEnterOfflineCode()) return;
            try
            {
                string done = Lisans.AktifEt(code.Text);
                var refreshed = Lisans.Kontrol();
                Present(refreshed, done);
                ModernMesaj.Show(this, done, "Bilgilendirme", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                if (!openedValid && refreshed.Item1) { DialogResult = DialogResult.OK; Close(); }
            }
            catch (Exception exception) { ModernMesaj.Show(this, exception.Message, "Bilgilendirme", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
        };
        retry.Tick+=async(_,_)=>await ProcessAsync(false,true);
        Shown+=async(_,_)=>{ var state=Lisans.Kontrol(); Present(state); if(!state.Item1) await ProcessAsync(false,true); };
        FormClosing+=(_,e)=>{ if(busy&&DialogResult!=DialogResult.OK){e.Cancel=true;return;} closing=true;retry.Stop(); };
        Disposed+=(_,_)=>components.Dispose();
        Present(Lisans.Kontrol());
    }
    internal static bool IsManualLicense() => Lisans.ManuelLisansSecili;
    internal static bool IsClockRolledBack((bool Valid, int DaysRemaining, string Message)current) => IsManualLicense() && current.Message == "Bilgisayar tarihi geri alınmış.";
    internal static bool CanEnterOfflineCode() => Lisans.OfflineKodGirilebilir || Lisans.OfflineGecisGirilebilir || IsClockRolledBack(Lisans.Kontrol());
    internal static string FormatDate(long value) => value <= 0 ? "—" : DateTimeOffset.FromUnixTimeSeconds(value).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    private void CopyText(string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        try { Clipboard.SetText(value); }
        catch (System.Runtime.InteropServices.ExternalException) { ModernMesaj.Show(this, "Pano şu anda kullanılamıyor.", "Bilgilendirme", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    }
}
