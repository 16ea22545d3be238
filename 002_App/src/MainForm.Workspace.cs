/*
 * Hosts secondary forms as stacked in-window pages and keeps a shared date range in step across
 * all date bars. ShowWorkspace embeds a form in a panel over mainContent and pushes the panel on
 * workspaceHosts. The first page hides the main content; each later page hides the one below it.
 * It then blocks in a message loop until the form closes, which makes it act like ShowDialog. Each
 * date bar writes into displayFrom/displayTo/displayAll and fans that state back out to every
 * registered bar, refreshing the views only once periodReady is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

partial class MainForm : Form {
    private const float MinGridScale = .75f;
    private const float MaxGridScale = 1.18f;
    private const string ReminderColumn = "WhatsAppAction";
    /// <summary>
    /// Stack of open page panels; the top one is the only visible page.
    /// </summary>
    readonly Stack<Panel> workspaceHosts = new Stack<Panel>();
    /// <summary>
    /// Children of mainContent that were visible when the first page opened, so they can be shown
    /// again.
    /// </summary>
    readonly List<Control> workspaceHidden = new List<Control>();
    void RestoreWorkspace() {
        // Only the last page closing brings the main content back; while pages remain stacked,
        // nothing is restored.
        if (workspaceHosts.Count > 0) return;
        foreach (Control c in workspaceHidden) if (!c.IsDisposed) c.Visible = true;
        workspaceHidden.Clear();
    }
    void CloseWorkspace() {
        // Disposing a host disposes the form embedded in it, so a ShowWorkspace call waiting on
        // that form leaves its loop.
        while (workspaceHosts.Count > 0) { Panel host = workspaceHosts.Pop(); if (!host.IsDisposed) host.Dispose(); }
        RestoreWorkspace();
    }
    void ShowWorkspace(Form form) {
        // Without page mode the same form runs as an ordinary modal dialog.
        if (!workspacePages) { form.ShowDialog(this); return; }
        foreach (Control c in AllControls(this)) if (c.Capture) c.Capture = false;
        Capture = true; Capture = false; // a clicked menu item's drop-down lies outside this form and still holds the mouse
        Panel host = new Panel { Bounds = mainContent.ClientRectangle, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Theme.Bg, Padding = new Padding(0) };
        Panel bar = new Panel { Height = 52, BackColor = Color.White, Padding = new Padding(10, 7, 10, 7) };
        // The back button closes the page and lets pending messages run, then refocuses the host
        // if it still exists.
        Button back = Button("← Geri", delegate { Control focused = bar.Parent; form.Close(); Application.DoEvents(); if (focused != null && !focused.IsDisposed) focused.Focus(); }); back.Dock = DockStyle.Left; back.Width = 118;
        Label title = new Label { Text = form.Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0), Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Theme.Ink };
        bar.Controls.Add(title); bar.Controls.Add(back); host.Controls.Add(bar);
        // The form becomes a borderless child control, so it draws inside the host instead of as
        // its own window.
        form.TopLevel = false; form.FormBorderStyle = FormBorderStyle.None; form.AutoScaleMode = AutoScaleMode.Dpi; form.Padding = new Padding(0); host.Controls.Add(form);
        // Layout is bound once to this host, bar and form, then rerun on every resize.
        Action layout = new WorkspaceHostScope { host = host, bar = bar, form = form }.LayoutHost;
        host.Resize += delegate { layout(); };
        layout();
        // An empty stack means this is the first page, so the live main content is hidden and
        // remembered.
        if (workspaceHosts.Count == 0) {
            foreach (Control c in mainContent.Controls.Cast<Control>().ToArray())
                if (c.Visible) { workspaceHidden.Add(c); c.Visible = false; }
        }
        else if (!workspaceHosts.Peek().IsDisposed) workspaceHosts.Peek().Visible = false; // the page below comes back when this one closes
        workspaceHosts.Push(host);
        mainContent.Controls.Add(host);
        host.Visible = true;
        // Index 0 is the front of the z-order, so the new page covers everything else in
        // mainContent.
        mainContent.Controls.SetChildIndex(host, 0);
        form.Show();
        // Laid out again now that the form is shown and the host is in place.
        layout();
        bar.BringToFront();
        FormClosedEventHandler closed = delegate {
            if (host.IsDisposed) return;
            // Taken while the host still has a parent; after removal FindForm would return
            // nothing.
            Control target = host.FindForm();
            // The stack is popped only when this host is on top, so a page closed out of order
            // leaves the stack as it is.
            if (workspaceHosts.Count > 0 && workspaceHosts.Peek() == host) workspaceHosts.Pop();
            if (workspaceHosts.Count > 0 && !workspaceHosts.Peek().IsDisposed) { workspaceHosts.Peek().Visible = true; workspaceHosts.Peek().BringToFront(); }
            // Removal and disposal are posted rather than run here, so the host is not torn down
            // inside its own form's FormClosed handler.
            RestoreWorkspace(); host.BeginInvoke((MethodInvoker)delegate {
                if (host.Parent != null) host.Parent.Controls.Remove(host); host.Dispose(); if (target != null && !target.IsDisposed) target.Focus();
            });
        };
        form.FormClosed += closed;
        bool closeMain = false; FormClosingEventHandler mainClosing = delegate(object s, FormClosingEventArgs e) { e.Cancel = closeMain = true; form.Close(); }; FormClosing += mainClosing; // closed inside the DoEvents below, the main window's quit message is lost on Mono: close the page, then the window from the outer loop
        // Show does not block and does not close on DialogResult as ShowDialog would, so this loop
        // does both; the 8 ms sleep keeps it from spinning the CPU.
        while (!form.IsDisposed && form.Visible) { Application.DoEvents(); if (!form.IsDisposed && form.DialogResult != DialogResult.None) form.Close(); System.Threading.Thread.Sleep(8); }
        // The main window is closed only after the page is gone and this method has returned to
        // the outer loop.
        FormClosing -= mainClosing; if (closeMain && !IsDisposed) BeginInvoke((MethodInvoker)Close);
    }
    /// <summary>
    /// Depth-first: each child is tested, then its whole subtree, before the next child; the root
    /// itself is never tested, and null means no match.
    /// </summary>
    static T FindWorkspaceControl<T>(Control root) where T : Control {
        foreach (Control c in root.Controls) { T found = c as T; if (found != null) return found; found = FindWorkspaceControl<T>(c); if (found != null) return found; }
        return null;
    }
    public void RunWorkspacePreview() {
        // Forces page mode so the preview shows forms embedded, not as dialogs.
        workspacePages = true;
        WindowState = FormWindowState.Normal;
        // FO_PREVIEW_SIZE is read as width x height: "1280x800" gives 1280 by 800; unset gives
        // 1365 by 720.
        Size = System.Environment.GetEnvironmentVariable("FO_PREVIEW_SIZE") == null ? new Size(1365, 720) : new Size(int.Parse(System.Environment.GetEnvironmentVariable("FO_PREVIEW_SIZE").Split('x')[0]), int.Parse(System.Environment.GetEnvironmentVariable("FO_PREVIEW_SIZE").Split('x')[1]));
        StartPosition = FormStartPosition.Manual; Location = new Point(0, 0); Show();
        Timer t = new Timer { Interval = 900 };
        t.Tick += delegate {
            // Every 900 ms tick hands the timer and this form to a new LayoutPreviewScope.
            new LayoutPreviewScope { timer = t, owner = this }.OnTimerTick(t, EventArgs.Empty);
        };
        t.Start();
        // FO_PREVIEW_FORM picks the page: "offer" opens the offer editor, "print" prints a sample,
        // and anything else opens the profile.
        if (System.Environment.GetEnvironmentVariable("FO_PREVIEW_FORM") == "offer") EditOffer("Fiyat Teklifi", null);
        else if (System.Environment.GetEnvironmentVariable("FO_PREVIEW_FORM") == "print") { DataTable offers = db.Tables["Teklifler"]; DataRow sample = offers.NewRow(); string id = Guid.NewGuid().ToString(); sample["Kimlik"] = id; sample["Tür"] = "Proforma"; sample["Numara"] = "PRF-ORNEK-001"; sample["Tarih"] = DateTime.Today; sample["Müşteri"] = "Örnek İnşaat"; sample["Telefon"] = "05000000000"; sample["Müşteri Adresi"] = ""; sample["Müşteri E-posta"] = ""; sample["Geçerlilik Tarihi"] = DateTime.Today.AddDays(15); sample["Ödeme Koşulu"] = "Banka Havalesi"; sample["KDV Oranı"] = 20m; sample["Notlar"] = ""; sample["Açıklama"] = "Makine kiralama"; sample["Miktar"] = 2m; sample["Birim Fiyat"] = 7500m; offers.Rows.Add(sample); db.Tables["TeklifKalemleri"].Rows.Add(Guid.NewGuid().ToString(), id, 1, "Makine kiralama", 2m, "Gün", 7500m); PrintOffer(sample); }
        else ShowProfile();
        // Keeps the preview alive until the window is hidden, then releases the timer.
        while (Visible) { Application.DoEvents(); System.Threading.Thread.Sleep(8); }
        t.Dispose();
    }
    Control CreatePeriodBar() {
        FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 4, 4), WrapContents = false, BackColor = Theme.Bg };
        DateTimePicker from = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130 };
        DateTimePicker to = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130 };
        CheckBox allDates = new CheckBox { Text = "Tüm tarihler", AutoSize = true, Padding = new Padding(5, 5, 0, 0) };
        bar.Controls.Add(new Label { Text = "Tarih aralığı", AutoSize = true, Padding = new Padding(0, 7, 6, 0), Font = new Font("Segoe UI", 9, FontStyle.Bold) });
        bar.Controls.Add(from);
        bar.Controls.Add(new Label { Text = "–", AutoSize = true, Padding = new Padding(5, 7, 5, 0) });
        bar.Controls.Add(to);
        bar.Controls.Add(allDates);
        foreach (string name in new[] { "Bu ay", "Geçen ay", "Bu yıl" }) {
            // Each button is its bold text width plus 26 pixels; the first preset gets a 14-pixel
            // left margin to set the presets apart from the date controls.
            RoundedButton b = new RoundedButton { Text = name, Tag = "secondary", AutoSize = false, Size = new Size(TextRenderer.MeasureText(name, new Font("Segoe UI", 9, FontStyle.Bold)).Width + 26, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Theme.Accent, Font = new Font("Segoe UI", 9, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(name == "Bu ay" ? 14 : 4, 1, 0, 0) };
            b.FlatAppearance.BorderColor = Theme.Line;
            b.FlatAppearance.BorderSize = 1;
            b.Click += delegate { ApplyPeriodPreset(name); };
            bar.Controls.Add(b);
        }
        RegisterPeriodSelector(from, to, allDates);
        return bar;
    }
    void RegisterPeriodSelector(DateTimePicker from, DateTimePicker to, CheckBox allDates) {
        // The new controls are seeded from the shared range under the sync guard, and their
        // handlers are hooked only afterwards.
        periodSyncing = true;
        from.Value = displayFrom; to.Value = displayTo; allDates.Checked = displayAll;
        from.Enabled = to.Enabled = !displayAll;
        // Registering the bar lets SyncPeriodSelectors update it whenever any other bar or preset
        // changes the range.
        periodSelectors.Add(Tuple.Create(from, to, allDates));
        periodSyncing = false;
        from.ValueChanged += delegate { PeriodChanged(from, to, allDates); };
        to.ValueChanged += delegate { PeriodChanged(from, to, allDates); };
        allDates.CheckedChanged += delegate { PeriodChanged(from, to, allDates); };
    }
    void PeriodChanged(DateTimePicker from, DateTimePicker to, CheckBox allDates) {
        // Changes written by SyncPeriodSelectors or by the correction below would otherwise
        // re-enter this handler.
        if (periodSyncing) return;
        // An end date before the start is rejected and snapped to the start date; with all dates
        // checked, the order is not checked.
        if (!allDates.Checked && to.Value.Date < from.Value.Date) {
            MessageBox.Show("Bitiş tarihi başlangıç tarihinden önce olamaz.", "Tarih Aralığı");
            periodSyncing = true; to.Value = from.Value; periodSyncing = false;
        }
        displayFrom = from.Value.Date; displayTo = to.Value.Date; displayAll = allDates.Checked;
        // The saved monthly view is the opposite of displayAll, so it is rewritten only when it
        // disagrees; a failed save is ignored.
        try { if (Preferences.MonthlyView == displayAll) Preferences.SaveMonthlyView(!displayAll); } catch { }
        SyncPeriodSelectors();
        // Before periodReady the views are not built yet, so only the state and the bars are
        // updated.
        if (!periodReady) return;
        FilterPeriodViews(); RefreshReport(); RefreshFleet(); RefreshAccounts(); RefreshSections();
    }
    /// <summary>
    /// Pushes the shared range into every registered bar and disables the pickers while all dates
    /// is on.
    /// </summary>
    void SyncPeriodSelectors() {
        periodSyncing = true;
        foreach (Tuple<DateTimePicker, DateTimePicker, CheckBox> s in periodSelectors) {
            s.Item1.Value = displayFrom; s.Item2.Value = displayTo; s.Item3.Checked = displayAll;
            s.Item1.Enabled = s.Item2.Enabled = !displayAll;
        }
        periodSyncing = false;
    }
    void ApplyPeriodPreset(string name) {
        DateTime today = DateTime.Today;
        DateTime monthStart = new DateTime(today.Year, today.Month, 1);
        DateTime from, to;
        // "Geçen ay" runs from the first of the previous month to the day before this month's
        // first, so a short February ends on its true last day.
        if (name == "Geçen ay") { from = monthStart.AddMonths(-1); to = monthStart.AddDays(-1); }
        else if (name == "Bu yıl") { from = new DateTime(today.Year, 1, 1); to = new DateTime(today.Year, 12, 31); }
        else { from = monthStart; to = monthStart.AddMonths(1).AddDays(-1); }
        displayFrom = from; displayTo = to; displayAll = false;
        try { if (Preferences.MonthlyView == displayAll) Preferences.SaveMonthlyView(!displayAll); } catch { }
        SyncPeriodSelectors();
        if (!periodReady) return;
        FilterPeriodViews(); RefreshReport(); RefreshFleet(); RefreshAccounts(); RefreshSections();
    }
    string DisplayPeriodText() {
        // Both ends use dd.MM.yyyy; with all dates on, the label text is shown instead.
        return displayAll ? "Tüm tarihler" : displayFrom.ToString("dd.MM.yyyy") + " – " + displayTo.ToString("dd.MM.yyyy");
    }
    DataGridView offerGrid;
    /// <summary>
    /// db holds the tables read by name here, such as Teklifler and TeklifKalemleri.
    /// </summary>
    DataSet db; string folder = AppMode.DataFolder;
    bool workspacePages;
    Timer onlineSyncTimer; bool applyingOnline;
    TextBox jobCustomerSearch;
    DataView jobView, costView;
    DateTime displayFrom, displayTo;
    /// <summary>
    /// displayAll turns off date filtering; periodReady gates view refreshes; periodSyncing
    /// suppresses change handlers during programmatic updates.
    /// </summary>
    bool displayAll, periodReady, periodSyncing;
    /// <summary>
    /// Every date bar's start picker, end picker and all-dates box, kept in step by
    /// SyncPeriodSelectors.
    /// </summary>
    readonly List<Tuple<DateTimePicker, DateTimePicker, CheckBox>> periodSelectors = new List<Tuple<DateTimePicker, DateTimePicker, CheckBox>>();
    string path;
    TabControl tabs = new TabControl();
    Label totals = new Label(); ComboBox plate = new ComboBox(); DateTimePicker start = new DateTimePicker(), end = new DateTimePicker(); CheckBox all = new CheckBox();
    DataGridView report; List<DataGridView> responsiveGrids = new List<DataGridView>();
    FlowLayoutPanel fleet; TextBox search;
    Label fleetCount, fleetTitleLabel;
    Button fleetAddButton;
    FinancialMetric[] metrics;
    TabPage fleetPage;
    List<Button> navButtons = new List<Button>();
    Panel navigationSide;
    Button onlineStatus;
    readonly Dictionary<DataGridView, Dictionary<string, ColumnNeed>> gridWidthCache = new Dictionary<DataGridView, Dictionary<string, ColumnNeed>>();
    readonly Dictionary<DataGridView, GridBase> gridBases = new Dictionary<DataGridView, GridBase>();
    readonly HashSet<DataGridView> gridResizeHooked = new HashSet<DataGridView>();
    Timer licenseTimer;
    DataGridView customers; TextBox customerSearch;
    CheckBox showArchived, onlyDebtors;
    ComboBox customerSort; Label accountTotals;
    TabPage accountsPage;
    Label sidebarUsername;
    ReportAmount[] reportAmounts;
    ReportVisual trend, distribution; Label reportPeriod;
    Panel mainContent, noticeHost;
    LicenseBubble licenseBubble; string dismissedNotice;
    ReportAmount[] accountCards;
    AccountChart accountAging, accountRanking;
    ContextMenuStrip customerMenu; string customerContextId;
    List<SectionUi> sectionUis = new List<SectionUi>();
    DataGridView operatorGrid;
    bool operatorArchive;
    Button pendingButton, archiveButton;
    TextBox operatorSearch;
    Label operatorWaitingStat, operatorArchiveStat, operatorHoursStat, operatorEmpty;
    ComboBox messageOperator, messageLink;
    ListBox messageList;
    TextBox messageText;
    TabPage messagesPage;
    Timer alertTimer;
    DateTime lastAlertSound = DateTime.MinValue;
    System.Media.SoundPlayer messageSound;
    /// <summary>
    /// Imports the Unicode SendMessageW from user32, passing the last parameter as a string.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
}
