/*
 * Holds MainForm's small event handlers, column and row helpers, and a set of nested scope
 * classes. Each scope bundles what a handler needs (the owning MainForm, the dialog Form, the
 * controls it reads) so that its instance methods can be wired up as event handlers or delegates.
 * Online snapshots go from OnlineLiveSync's callback through OnlineSnapshotScope onto the UI
 * thread. The scopes that change data (machine restore, machine merge, offer save) copy owner.db
 * before changing it and pass that copy to Commit afterwards. OfferFormScope builds and runs the
 * offer editor, and OfferPrintScope prints an offer page by page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class MainForm : Form
{
	/// <summary>
	/// Asks OnlineLiveSync for the latest snapshot and queues it onto this form's UI thread.
	/// Applying it is left to OnlineSnapshotScope.Apply.
	/// </summary>
	private void FetchOnlineSnapshot()
	{
		OnlineLiveSync.FetchLatest((xml, generation) => {
            // The xml and generation are captured in a scope object so that the queued Apply call
            // sees exactly the values this callback received.
            OnlineSnapshotScope scope = new OnlineSnapshotScope();
            scope.xml = xml;
            scope.generation = generation;
            scope.owner = this;
            // BeginInvoke needs a live window handle, so a form that is disposed or not yet shown
            // simply drops the snapshot instead of throwing.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(scope.Apply));
        });
	}

	/// <summary>
	/// Carries one fetched snapshot from the fetch callback to the UI thread.
	/// </summary>
	private sealed class OnlineSnapshotScope
	{
		public string xml;
		public long generation;
		public MainForm owner;
		/// <summary>
		/// CanApplyIncoming is checked when Apply actually runs on the UI thread, not when the
		/// fetch finished, so the decision uses the state at that later moment. If it returns
		/// false, the xml is discarded.
		/// </summary>
		public void Apply() { if (OnlineLiveSync.CanApplyIncoming(generation)) owner.ApplyOnlineXml(xml, generation); }
	}

	/// <summary>
	/// Runs when the form closes. The timer is stopped before it is disposed so that no further
	/// ticks reach a closed form.
	/// </summary>
	private void OnFormClosedStopSync(object o, FormClosedEventArgs e)
	{
		onlineSyncTimer.Stop();
		onlineSyncTimer.Dispose();
		// ConnectionChanged is reached through the type name, so it is a static event;
		// unsubscribing here stops it from keeping a reference to this closed form.
		OnlineLiveSync.ConnectionChanged -= OnOnlineConnectionChanged;
	}

	private void OnNavStateChanged(object o, EventArgs e)
	{
		UpdateNav();
	}

	private void OnLayoutResize(object o, EventArgs e)
	{
		ApplyResponsiveLayout();
	}

	private static bool IsUnitPriceColumn(DataColumn column)
	{
		// Ordinal, case-sensitive match on the exact column name; a column with a different
		// spelling or case is not treated as the unit price.
		return column.ColumnName == "Birim Fiyat";
	}

	private static bool IsHourColumn(DataColumn column)
	{
		return column.ColumnName == "Saat";
	}

	private static string RowPhone(DataRow row)
	{
		// Convert.ToString turns a DBNull cell into an empty string, so an empty phone cell yields
		// "" rather than null. Surrounding spaces are trimmed.
		return Convert.ToString(row["Telefon"]).Trim();
	}

	private static bool IsNotEmpty(string text)
	{
		// A null argument throws NullReferenceException; only strings of length zero count as
		// empty.
		return text.Length > 0;
	}

	private static string PassThroughText(string text)
	{
        return text;
	}

    /// <summary>
    /// Matches the zero-width position between a lowercase letter and an uppercase one, including
    /// the Turkish letters listed. For "BirimFiyat" the only match falls between "m" and "F", so
    /// replacing matches with a space gives "Birim Fiyat".
    /// </summary>
    private static readonly Regex CamelBreak = new Regex("(?<=[a-zçğıöşü])(?=[A-ZÇĞİÖŞÜ])");

	/// <summary>
	/// Static, so the cached Font objects keyed by a float size are shared by every MainForm
	/// instance and live for the whole process.
	/// </summary>
	private static readonly Dictionary<float, Font> cariBoldFonts = new Dictionary<float, Font>();
        private sealed class GridBase
        {
            public Font Cell;

            public Font Header;

            public int RowHeight;

            public int HeaderHeight;

            public Font CellNow;

            public Font HeaderNow;

            /// <summary>
            /// Starts at -1 rather than 0.
            /// </summary>
            public float CurrentScale = -1f;
        }

        /// <summary>
        /// Holds three integer measures for one column: Text, Pad and Cap.
        /// </summary>
        private sealed class ColumnNeed
        {
            public int Text;

            public int Pad;

            public int Cap;
        }

        private class SectionUi
        {
            public string Name;
            public ReportAmount[] Cards;
            public SectionBars Left;
            public SectionBars Right;
        }

        private class AdminOperator
        {
            public string Username;
            public string Name;

            public AdminOperator(string u, string n)
            {
                Username = u;
                Name = n;
            }

            public override string ToString()
            {
                // Shows the name followed by the username in parentheses; Name "A" with Username
                // "b" displays as "A (b)".
                return Name + " (" + Username + ")";
            }
        }

        private class AdminLink
        {
            public string Text;
            public string Id;

            public AdminLink(string t, string i)
            {
                Text = t;
                Id = i;
            }

            public override string ToString()
            {
                // Only Text is displayed; Id is kept alongside it for lookups.
                return Text;
            }
        }

    /// <summary>
    /// Four fixed status entries, in a fixed order.
    /// </summary>
    private static readonly string[] InvoiceStatuses = { "Belirtilmedi", "Fatura bekliyor", "Faturalandı", "Fatura gerekmiyor" };

    /// <summary>
    /// Connects a hosted Form to its container Panel and its 52-pixel top bar, and cleans both up
    /// when the form closes.
    /// </summary>
    private sealed class WorkspaceHostScope
    {
        public Panel host;

        public Panel bar;

        public Action layout;

        public MainForm owner;

        public Form form;

        internal void CloseForm()
        {
            form.Close();
        }

        internal void LayoutHost()
        {
            bar.SetBounds(0, 0, host.ClientSize.Width, 52);
            // The form fills the area under the bar. Math.Max keeps the height at 0 instead of a
            // negative value when the host is shorter than 52 pixels; a host 40 pixels tall gives
            // a form height of 0.
            form.SetBounds(0, 52, host.ClientSize.Width, Math.Max(0, host.ClientSize.Height - 52));
        }

        internal void OnHostResize(object s, EventArgs e)
        {
            // Goes through the layout delegate rather than calling LayoutHost directly, so
            // whatever action the caller assigned runs on every host resize.
            layout();
        }

        /// <summary>
        /// Runs when the hosted form closes. It disposes that form's host and pops it from
        /// owner.workspaceHosts only if it is the top entry. Then it reveals the next host down, if
        /// one is left and not disposed, and restores the workspace.
        /// </summary>
        internal void OnFormClosed(object s, FormClosedEventArgs e)
        {
            if (!host.IsDisposed)
            {
                host.Dispose();
            }

            // The Peek check keeps the stack intact when a host that is not on top closes; in that
            // case nothing is popped.
            if (owner.workspaceHosts.Count > 0 && owner.workspaceHosts.Peek() == host)
            {
                owner.workspaceHosts.Pop();
            }

            if (owner.workspaceHosts.Count > 0 && !owner.workspaceHosts.Peek().IsDisposed)
            {
                owner.workspaceHosts.Peek().Visible = true;
                owner.workspaceHosts.Peek().BringToFront();
            }

            owner.RestoreWorkspace();
        }
    }

    /// <summary>
    /// Handles a one-shot timer that captures the whole form to workspace-layout-preview.png in the
    /// current working directory and then closes the form.
    /// </summary>
    private sealed class LayoutPreviewScope
    {
        public Timer timer;

        public MainForm owner;

        internal void OnTimerTick(object s, EventArgs e)
        {
            // The timer is stopped first so the capture runs only once, even if later steps take
            // longer than the interval.
            timer.Stop();
            if (owner.workspaceHosts.Count > 0)
            {
                TabControl tabControl = FindWorkspaceControl<TabControl>(owner.workspaceHosts.Peek());
                if (tabControl != null)
                {
                    // The tab index comes from FO_SETTINGS_TAB and defaults to 1 when the variable
                    // is unset. int.Parse throws on a value that is not numeric, and an index
                    // outside the tab range is rejected by the TabControl.
                    tabControl.SelectedIndex = int.Parse(Environment.GetEnvironmentVariable("FO_SETTINGS_TAB") ?? "1");
                }
            }

            // Lets pending paint and layout messages run, so the tab switch above appears in the
            // bitmap.
            System.Windows.Forms.Application.DoEvents();
            using (Bitmap bitmap = new Bitmap(owner.Width, owner.Height))
            {
                // DrawToBitmap copies the form at its outer Width and Height, so the image
                // includes the window's non-client area.
                owner.DrawToBitmap(bitmap, new Rectangle(0, 0, owner.Width, owner.Height));
                bitmap.Save("workspace-layout-preview.png");
            }

            // The workspace is closed before the form itself closes.
            owner.CloseWorkspace();
            owner.Close();
        }
    }

    private sealed class PeriodPresetScope
    {
        public string name;

        public MainForm owner;

        internal void OnPresetClick(object s, EventArgs e)
        {
            // The preset name was captured when the button was created, so each button applies its
            // own preset.
            owner.ApplyPeriodPreset(name);
        }
    }

    /// <summary>
    /// All three period controls call PeriodChanged with the same three controls, so the owner
    /// always reads the full current state, whichever one changed.
    /// </summary>
    private sealed class PeriodPickerScope
    {
        public MainForm owner;

        public DateTimePicker from;

        public DateTimePicker to;

        public CheckBox allDates;

        internal void OnFromChanged(object s, EventArgs e)
        {
            owner.PeriodChanged(from, to, allDates);
        }

        internal void OnToChanged(object s, EventArgs e)
        {
            owner.PeriodChanged(from, to, allDates);
        }

        internal void OnAllDatesChanged(object s, EventArgs e)
        {
            owner.PeriodChanged(from, to, allDates);
        }
    }

    /// <summary>
    /// Holds the archived-machine dialog Form so that restore handlers can close it.
    /// </summary>
    private sealed class ArchivedMachineDialogScope
    {
        public Form f;
    }

    private sealed class MachineRestoreScope
    {
        public ArchivedMachineDialogScope dialog;

        public DataRow machine;

        public MainForm owner;

        /// <summary>
        /// Marks the archived machine row active again and resets ArşivTarihi to DateTime.MinValue.
        /// It commits against a copy taken before these two edits, then closes the dialog.
        /// </summary>
        internal void Restore()
        {
            DataSet previous = owner.db.Copy();
            machine["Aktif"] = true;
            machine["ArşivTarihi"] = DateTime.MinValue;
            owner.Commit(previous);
            dialog.f.Close();
        }
    }

    private sealed class MachineMergeData
    {
        public DataRow[] active;

        public MainForm owner;
    }

    private sealed class MachineMergeDialogScope
    {
        public Form f;
    }

    /// <summary>
    /// Moves every record from one machine's plate to another's and then deletes the old machine
    /// row.
    /// </summary>
    private sealed class MachineMergeScope
    {
        internal sealed class PlateMatch
        {
            public MachineMergeScope scope;

            public MachineMergeDialogScope dialog;

            public MachineMergeData data;

            public string oldPlate;

            /// <summary>
            /// Plate comparison ignores case, so "34abc" and "34ABC" count as the same plate.
            /// </summary>
            internal bool IsOldPlate(OperatorAccount x)
            {
                return string.Equals(x.Plate, oldPlate, StringComparison.OrdinalIgnoreCase);
            }
        }

        public MachineMergeDialogScope dialog;

        public MachineMergeData data;

        public ComboBox source;

        public ComboBox target;

        internal void Merge()
        {
            PlateMatch match = new PlateMatch();
            match.scope = this;
            match.dialog = dialog;
            match.data = data;
            // The two combo boxes index the same data.active array, so matching indexes mean the
            // same machine. For example, both set to index 2 throws before any data is read.
            if (source.SelectedIndex == target.SelectedIndex)
            {
                throw new Exception("Eski ve yeni makine farklı olmalı.");
            }

            DataRow oldMachine = data.active[source.SelectedIndex];
            DataRow newMachine = data.active[target.SelectedIndex];
            match.oldPlate = Convert.ToString(oldMachine["Plaka"]);
            string newPlate = Convert.ToString(newMachine["Plaka"]);
            // Any answer other than Yes leaves the data untouched; nothing has been copied or
            // changed at this point.
            if (MessageBox.Show(match.oldPlate + " makinesinin tüm kayıtları " + newPlate + " makinesine taşınacak ve eski kart kaldırılacak. Devam edilsin mi?", "Makine Birleştirme", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
            {
                return;
            }

            DataSet previous = data.owner.db.Copy();
            // Only these four tables are rewritten. A table that is missing, or that has no Plaka
            // column, is skipped instead of throwing.
            string[] tables = { "İşler", "Giderler", "OperatorBildirimleri", "OperatorGiderBildirimleri" };
            foreach (string tableName in tables)
            {
                if (!data.owner.db.Tables.Contains(tableName) || !data.owner.db.Tables[tableName].Columns.Contains("Plaka"))
                {
                    continue;
                }

                foreach (DataRow row in data.owner.db.Tables[tableName].Rows)
                {
                    // Each row whose plate matches the old plate, ignoring case, gets the new
                    // plate exactly as written on the target machine row.
                    if (string.Equals(Convert.ToString(row["Plaka"]), match.oldPlate, StringComparison.OrdinalIgnoreCase))
                    {
                        row["Plaka"] = newPlate;
                    }
                }
            }

            // ToArray takes a snapshot of the matching accounts before Put is called, so the loop
            // does not enumerate a collection that the updates may change. Each account keeps its
            // username, name and active flag and gets the new plate.
            foreach (OperatorAccount item in OperatorUsers.Load().Where(match.IsOldPlate).ToArray())
            {
                OperatorUsers.Put(item.Username, item.Username, item.Name, newPlate, "", item.Active);
            }

            data.owner.db.Tables["Makineler"].Rows.Remove(oldMachine);
            // AcceptChanges marks all the plate rewrites and the removal as unchanged in db before
            // Commit receives the copy taken earlier.
            data.owner.db.AcceptChanges();
            data.owner.Commit(previous);
            Audit.Event("Makine Birleştirme", match.oldPlate + " → " + newPlate);
            MessageBox.Show("Kayıtlar " + newPlate + " makinesine taşındı. Eski kart sunucu senkronizasyonunda da kaldırılacak.", "Birleştirme Tamamlandı");
            dialog.f.Close();
        }
    }

    private sealed class OffersTabScope
    {
        public TabPage page;

        public MainForm owner;

        /// <summary>
        /// Reacts to every tab change but refreshes offers only when the page that has just been
        /// selected is this scope's page.
        /// </summary>
        internal void OnTabChanged(object s, EventArgs e)
        {
            if (owner.tabs.SelectedTab == page)
            {
                owner.RefreshOffers();
            }
        }
    }

    private sealed class OfferItemMatch
    {
        public DataRow offer;

        internal bool Matches(DataRow x)
        {
            // A row belongs to the offer when its TeklifKimlik text equals the offer's Kimlik
            // text, compared ordinally and case-sensitively.
            return Convert.ToString(x["TeklifKimlik"]) == Convert.ToString(offer["Kimlik"]);
        }
    }

    private sealed class OfferLineFilter
    {
        public DataRow offer;

        internal bool Matches(DataRow x)
        {
            return Convert.ToString(x["TeklifKimlik"]) == Convert.ToString(offer["Kimlik"]);
        }
    }

    private sealed class OfferEditorScope
    {
        /// <summary>
        /// An empty editingId means a new offer; Save and AddItem both test its Length, so it must
        /// not be null.
        /// </summary>
        public string editingId;

        public MainForm owner;

        public string type;
    }

    private sealed class OfferDialogScope
    {
        public OfferEditorScope editor;

        public Form f;

        internal void CloseDialog()
        {
            f.Close();
        }
    }

    /// <summary>
    /// Holds every control of the offer editor and the methods that build its cards, keep totals
    /// and sizes current, and save the offer.
    /// </summary>
    private sealed class OfferFormScope
    {
        internal sealed class OfferIdMatch
        {
            public OfferFormScope form;

            public OfferDialogScope dialog;

            public OfferEditorScope editor;

            public string id;

            internal bool Matches(DataRow x)
            {
                return Convert.ToString(x["TeklifKimlik"]) == id;
            }
        }

        public OfferDialogScope dialog;

        public OfferEditorScope editor;

        public TextBox no;

        public DateTimePicker date;

        public DateTimePicker valid;

        public NumericUpDown vat;

        public TextBox customer;

        public TextBox phone;

        public TextBox email;

        public TextBox payment;

        public TextBox address;

        public TextBox notes;

        public Panel body;

        public FlowLayoutPanel page;

        public List<Tuple<Control, Color>> tints;

        public List<SettingsCard> cards;

        public DataTable items;

        public DataGridView grid;

        public SettingsCard itemsCard;

        public Action sizeItems;

        public Panel footer;

        public Label subValue;

        public Label vatValue;

        public Label grandValue;

        public Label vatCaption;

        public FlowLayoutPanel totalsFlow;

        public Action total;

        public Action sizePage;

        public Action<Control> whiten;

        /// <summary>
        /// Builds a card with a 36-pixel header, adds it to the page flow and to cards, and returns
        /// it. The header panel is stored in Tag so that callers can get it back from the card.
        /// </summary>
        public SettingsCard AddCard(string title, string hint, int height)
        {
            SettingsCard settingsCard = new SettingsCard();
            settingsCard.Height = height;
            settingsCard.Margin = new Padding(0, 0, 0, 14);
            settingsCard.Padding = new Padding(22, 14, 22, 14);
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 36;
            Label titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Dock = DockStyle.Left;
            titleLabel.Width = 320;
            titleLabel.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            titleLabel.TextAlign = ContentAlignment.TopLeft;
            header.Controls.Add(titleLabel);
            // The tints list records each label with its theme colour; the colours are applied
            // from this list rather than being set here.
            tints.Add(Tuple.Create<Control, Color>(titleLabel, Theme.Ink));
            if (hint.Length > 0)
            {
                Label hintLabel = new Label();
                hintLabel.Text = hint;
                hintLabel.Dock = DockStyle.Fill;
                hintLabel.Font = new Font("Segoe UI", 9f);
                hintLabel.TextAlign = ContentAlignment.TopRight;
                header.Controls.Add(hintLabel);
                // Docking is laid out from the back of the z-order, so bringing the Fill-docked
                // hint to the front makes it take only the space left beside the Left-docked
                // title.
                hintLabel.BringToFront();
                tints.Add(Tuple.Create<Control, Color>(hintLabel, Theme.Muted));
            }

            settingsCard.Controls.Add(header);
            settingsCard.Tag = header;
            page.Controls.Add(settingsCard);
            cards.Add(settingsCard);
            return settingsCard;
        }

        /// <summary>
        /// The input is added before its caption and both dock Top. Docking lays out the
        /// later-added caption first, so it sits above the input. An inputHeight of 0 or less keeps
        /// the control's own height.
        /// </summary>
        public Control AddField(string caption, Control input, int inputHeight)
        {
            Panel field = new Panel();
            field.Dock = DockStyle.Fill;
            field.Margin = new Padding(0, 0, 16, 8);
            input.Dock = DockStyle.Top;
            input.Font = new Font("Segoe UI", 10.5f);
            input.ForeColor = Theme.Ink;
            if (inputHeight > 0)
            {
                input.Height = inputHeight;
            }

            field.Controls.Add(input);
            Label captionLabel = new Label();
            captionLabel.Text = caption;
            captionLabel.Dock = DockStyle.Top;
            captionLabel.Height = 22;
            captionLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            field.Controls.Add(captionLabel);
            tints.Add(Tuple.Create<Control, Color>(captionLabel, Theme.Muted));
            return field;
        }

        /// <summary>
        /// Fills the computed TutarHesap column as Miktar times Birim Fiyat, with 0 for missing
        /// values; 3 × 12.50 shows 37.50. Deleted or detached rows are skipped because reading
        /// their values would throw. FormattingApplied stays false so the grid still applies the
        /// column's format to the decimal.
        /// </summary>
        public void OnItemsCellFormatting(object s, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "TutarHesap")
            {
                DataRowView view = grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
                if (view != null && view.Row.RowState != DataRowState.Deleted && view.Row.RowState != DataRowState.Detached)
                {
                    e.Value = editor.owner.OfferDecimal(view.Row, "Miktar", 0m) * editor.owner.OfferDecimal(view.Row, "Birim Fiyat", 0m);
                    e.FormattingApplied = false;
                }
            }
        }

        public void SizeItemsCard()
        {
            // Counts only live rows, with a minimum of one, so an empty table still leaves room
            // for one row.
            int rows = Math.Max(1, items.Rows.Cast<DataRow>().Count(x => x.RowState != DataRowState.Deleted && x.RowState != DataRowState.Detached));
            // The height is 56 + header height + rows × row height + 24, clamped to between 210
            // and 560. With a 40-pixel header and 36-pixel rows, 5 rows give 300, while 15 rows
            // give 660 and are capped at 560.
            itemsCard.Height = Math.Min(560, Math.Max(210, 56 + grid.ColumnHeadersHeight + rows * grid.RowTemplate.Height + 24));
        }

        public void OnFooterPaint(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Color.FromArgb(234, 220, 223)))
            {
                e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            }
        }

        /// <summary>
        /// As in AddField, the value is added before the caption, so the caption is laid out above
        /// it. The big variant is wider, uses a larger font and takes the accent colour.
        /// </summary>
        public void AddTotal(Label cap, Label val, bool big)
        {
            Panel box = new Panel();
            box.Width = big ? 240 : 180;
            box.Height = 60;
            box.Margin = new Padding(0, 0, 22, 0);
            val.Dock = DockStyle.Top;
            val.Height = 32;
            val.AutoSize = false;
            val.Font = new Font("Segoe UI", big ? 16f : 12.5f, FontStyle.Bold);
            box.Controls.Add(val);
            cap.Dock = DockStyle.Top;
            cap.Height = 22;
            cap.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            box.Controls.Add(cap);
            totalsFlow.Controls.Add(box);
            tints.Add(Tuple.Create<Control, Color>(cap, Theme.Muted));
            tints.Add(Tuple.Create<Control, Color>(val, big ? Theme.Accent : Theme.Ink));
        }

        public void UpdateTotals()
        {
            // Deleted rows are left out of the sum. For example, lines of 2 × 300 and 1 × 400 give
            // a subtotal of 1000.
            decimal subtotal = items.Rows.Cast<DataRow>().Where(IsNotDeleted).Sum(LineTotal);
            subValue.Text = Theme.Money(subtotal);
            // The rate is shown without trailing zeros: 20 becomes "%20" and 18.5 becomes "%18.5".
            vatCaption.Text = "KDV (%" + vat.Value.ToString("0.##") + ")";
            vatValue.Text = Theme.Money(subtotal * vat.Value / 100m);
            // With a subtotal of 1000 at 20%, the VAT is 200 and the grand total is 1000 × 1.2 =
            // 1200.
            grandValue.Text = Theme.Money(subtotal * (vat.Value / 100m + 1m));
            // The grid is invalidated so the TutarHesap cells are formatted again with the new
            // amounts, and then the card height is recalculated.
            grid.Invalidate();
            sizeItems();
        }

        public void OnItemsCellValueChanged(object s, DataGridViewCellEventArgs e)
        {
            // Cell value changes, end of edit and VAT changes all call the total delegate, so
            // every edit path refreshes the totals the same way.
            total();
        }

        public void OnItemsCellEndEdit(object s, DataGridViewCellEventArgs e)
        {
            total();
        }

        public void OnVatChanged(object s, EventArgs e)
        {
            total();
        }

        public void AddItem()
        {
            DataRow row = items.NewRow();
            row["Kimlik"] = Guid.NewGuid().ToString();
            row["TeklifKimlik"] = editor.editingId;
            // Sıra is set to one more than the number of rows before the add, so with 2 rows the
            // new line gets 3. Each new line starts as 1 "Adet" at price 0.
            row["Sıra"] = items.Rows.Count + 1;
            row["Açıklama"] = "";
            row["Miktar"] = 1m;
            row["Birim"] = "Adet";
            row["Birim Fiyat"] = 0m;
            items.Rows.Add(row);
            grid.ClearSelection();
            total();
        }

        public void RemoveItem()
        {
            // Removal is allowed only while more than one row exists, so the grid always keeps at
            // least one line.
            if (grid.CurrentRow != null && items.Rows.Count > 1)
            {
                DataRowView view = grid.CurrentRow.DataBoundItem as DataRowView;
                if (view != null && view.Row.RowState != DataRowState.Detached)
                {
                    // The current cell is cleared before the row is removed, so the grid is not
                    // left holding a cell on a row that no longer exists.
                    grid.CurrentCell = null;
                    items.Rows.Remove(view.Row);
                    total();
                }
            }
        }

        /// <summary>
        /// Saves the offer. It checks that a customer is given and that at least one line has a
        /// description. It then writes the offer header, replaces all of the offer's lines, closes
        /// the dialog, commits, and refreshes the offer list.
        /// </summary>
        public void Save()
        {
            OfferIdMatch match = new OfferIdMatch();
            match.form = this;
            match.dialog = dialog;
            match.editor = editor;
            if (customer.Text.Trim().Length == 0)
            {
                throw new Exception("Müşteri zorunludur.");
            }

            // Only live lines with a non-blank Açıklama are saved; lines left blank are dropped
            // without a message.
            DataRow[] filled = items.Rows.Cast<DataRow>().Where(IsFilledItem).ToArray();
            if (filled.Length == 0)
            {
                throw new Exception("En az bir ürün veya hizmet kalemi ekleyin.");
            }

            // The filled lines are copied into a clone that has the same columns, so later changes
            // to the items table or the grid do not affect what gets saved.
            DataTable saved = items.Clone();
            foreach (DataRow row in filled)
            {
                saved.ImportRow(row);
            }

            grid.CurrentCell = null;
            // The grid is detached from its data source before db is changed.
            grid.DataSource = null;
            DataSet previous = editor.owner.db.Copy();
            match.id = (editor.editingId.Length == 0) ? Guid.NewGuid().ToString() : editor.editingId;
            // Rows.Find looks up the existing offer by the Teklifler table's primary key. It
            // returns null when the row is no longer there, which is handled just below.
            DataRow offer = (editor.editingId.Length == 0) ? editor.owner.db.Tables["Teklifler"].NewRow() : editor.owner.db.Tables["Teklifler"].Rows.Find(editor.editingId);
            if (offer == null)
            {
                throw new Exception("Bu teklif çevrimiçi eşitleme sırasında kaldırılmış. Listeyi yenileyip tekrar deneyin.");
            }

            offer["Kimlik"] = match.id;
            offer["Tür"] = editor.type;
            offer["Numara"] = no.Text.Trim();
            offer["Tarih"] = date.Value.Date;
            offer["Müşteri"] = customer.Text.Trim();
            offer["Telefon"] = phone.Text.Trim();
            offer["Müşteri Adresi"] = address.Text.Trim();
            offer["Müşteri E-posta"] = email.Text.Trim();
            offer["Geçerlilik Tarihi"] = valid.Value.Date;
            offer["Ödeme Koşulu"] = payment.Text.Trim();
            offer["KDV Oranı"] = vat.Value;
            offer["Notlar"] = notes.Text.Trim();
            // The header also stores the first saved line's description, quantity and price, with
            // missing amounts read as 1 and 0.
            offer["Açıklama"] = Convert.ToString(saved.Rows[0]["Açıklama"]);
            offer["Miktar"] = editor.owner.OfferDecimal(saved.Rows[0], "Miktar", 1m);
            offer["Birim Fiyat"] = editor.owner.OfferDecimal(saved.Rows[0], "Birim Fiyat", 0m);
            if (editor.editingId.Length == 0)
            {
                editor.owner.db.Tables["Teklifler"].Rows.Add(offer);
            }

            // Every existing line for this offer is removed and the saved lines are then added
            // again. ToArray takes the matches first, so removing rows does not break the
            // enumeration.
            foreach (DataRow item in editor.owner.db.Tables["TeklifKalemleri"].Rows.Cast<DataRow>().Where(match.Matches).ToArray())
            {
                editor.owner.db.Tables["TeklifKalemleri"].Rows.Remove(item);
            }

            int order = 1;
            foreach (DataRow line in saved.Rows)
            {
                string text = Convert.ToString(line["Birim"]);
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = "Adet";
                }

                // The values are positional, so their order must match the TeklifKalemleri column
                // order. Lines are numbered again from 1 in saved order, which closes any gaps
                // left by removed lines.
                editor.owner.db.Tables["TeklifKalemleri"].Rows.Add(new object[7]
                {
                Guid.NewGuid().ToString(),
                match.id,
                order++,
                Convert.ToString(line["Açıklama"]),
                editor.owner.OfferDecimal(line, "Miktar", 1m),
                text,
                editor.owner.OfferDecimal(line, "Birim Fiyat", 0m)
                });
            }

            // The dialog closes before Commit runs.
            dialog.f.Close();
            editor.owner.Commit(previous);
            editor.owner.RefreshOffers();
        }

        public void SizePage()
        {
            // The content width is the body width minus 48, clamped to between 640 and 1180. A
            // body 1000 wide gives 952, and one 1600 wide gives 1180.
            int width = Math.Max(640, Math.Min(1180, body.ClientSize.Width - 48));
            foreach (SettingsCard card in cards)
            {
                card.Width = width;
            }

            // The page is centred with a left margin of at least 24; at 1600 wide it starts at x =
            // 210. AutoScrollPosition is negative while scrolled, so adding it keeps the page in
            // line with the scrolled view.
            page.Location = new Point(Math.Max(24, (body.ClientSize.Width - width) / 2) + body.AutoScrollPosition.X, body.AutoScrollPosition.Y);
            int side = Math.Max(28, (footer.Width - width) / 2);
            // The footer padding uses the same centring, with at least 28 pixels on each side, so
            // the totals line up with the cards above.
            footer.Padding = new Padding(side, 12, side, 12);
        }

        public void OnBodyResize(object s, EventArgs e)
        {
            sizePage();
        }

        /// <summary>
        /// Sets panels, layout panels and labels to white and goes down into every child through
        /// the whiten delegate. It does not go into DataGridView controls, so their contents keep
        /// their own colours.
        /// </summary>
        public void WhitenChildren(Control root)
        {
            foreach (Control control in root.Controls)
            {
                if (control is Panel || control is TableLayoutPanel || control is FlowLayoutPanel || control is Label)
                {
                    control.BackColor = Color.White;
                }

                if (!(control is DataGridView))
                {
                    whiten(control);
                }
            }
        }

        private static bool IsNotDeleted(DataRow x)
        {
            return x.RowState != DataRowState.Deleted;
        }

        /// <summary>
        /// Uses the same formula as the TutarHesap column, so grid amounts and totals agree.
        /// </summary>
        private decimal LineTotal(DataRow x)
        {
            return editor.owner.OfferDecimal(x, "Miktar", 0m) * editor.owner.OfferDecimal(x, "Birim Fiyat", 0m);
        }

        private static bool IsFilledItem(DataRow x)
        {
            return x.RowState != DataRowState.Deleted && x.RowState != DataRowState.Detached && !string.IsNullOrWhiteSpace(Convert.ToString(x["Açıklama"]));
        }
    }

    private sealed class OfferItemsById
    {
        public string id;

        internal bool Matches(DataRow x)
        {
            return Convert.ToString(x["TeklifKimlik"]) == id;
        }
    }

    private sealed class OfferPrintScope
    {
        public DataTable items;

        public CompanyDocumentSettings settings;

        public int pageIndex;

        public PrintDocument doc;

        public MainForm owner;

        public DataRow r;

        /// <summary>
        /// Resets the page counter at the start of each print job, so printing a second time starts
        /// again at page 0.
        /// </summary>
        internal void OnBeginPrint(object s, PrintEventArgs e)
        {
            pageIndex = 0;
        }

        internal void OnPrintPage(object s, PrintPageEventArgs e)
        {
            // On Mono with the standard print controller, RenderOffer builds a bitmap for every
            // page on each call. Only the current page is drawn, and all the bitmaps are disposed
            // afterwards.
            if (doc.PrintController is StandardPrintController && Type.GetType("Mono.Runtime") != null)
            {   // libgdiplus places printer text in points, not in 1/100 inch: print the document's own page images
                List<Bitmap> pages = owner.RenderOffer(r);
                try { e.Graphics.DrawImage(pages[pageIndex], e.PageBounds); } finally { pages.ForEach(x => x.Dispose()); }
            }
            else CorporateOfferPage.Render(e.Graphics, e.PageBounds, r, items, settings, owner.BrandLogoPath, pageIndex);
            pageIndex++;
            // Printing stops once the counter reaches the page count: with 3 pages, the third call
            // leaves pageIndex at 3 and HasMorePages false.
            e.HasMorePages = pageIndex < CorporateOfferPage.PageCount(items);
        }

        internal int GetPageCount()
        {
            return CorporateOfferPage.PageCount(items);
        }

        internal void ShowPrintDialog()
        {
            using (PrintDialog printDialog = new PrintDialog())
            {
                printDialog.Document = doc;
                printDialog.UseEXDialog = true;
                // The document prints only when the dialog returns OK; cancelling leaves it
                // unprinted.
                if (printDialog.ShowDialog(owner) == DialogResult.OK)
                {
                    doc.PrintController = new StandardPrintController(); // Mono's preview leaves its preview controller on the document
                    doc.Print();
                }
            }
        }
    }

    private sealed class DocumentSettingsScope
    {
        public CompanyDocumentSettings s;

        public MainForm owner;
    }

    private sealed class DocumentSettingsDialogScope
    {
        public Form f;
    }

    private sealed partial class DocumentSettingsFormScope
    {
        public DocumentSettingsDialogScope dialog;

        public DocumentSettingsScope settingsScope;

        public TableLayoutPanel p;

        public Dictionary<string, TextBox> d;

        public CheckBox watermark;

        public string image;

        /// <summary>
        /// Adds a bold caption and a text box to the grid panel, in that order. The box is stored
        /// in d under its caption, so a repeated caption replaces the earlier dictionary entry
        /// while both boxes stay on the panel. Multiline boxes are 62 pixels tall and single-line
        /// ones 28.
        /// </summary>
        internal void AddField(string n, string v, bool m)
        {
            p.Controls.Add(new Label
            {
                Text = n,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            });
            TextBox textBox = new TextBox();
            textBox.Text = v;
            textBox.Multiline = m;
            textBox.Height = m ? 62 : 28;
            textBox.Dock = DockStyle.Top;
            textBox.Margin = new Padding(0, 3, 0, 8);
            d[n] = textBox;
            p.Controls.Add(textBox);
        }

        /// <summary>
        /// The dialog is shown over the settings form. The image path is replaced only when the
        /// user confirms with OK; cancelling keeps the previous path.
        /// </summary>
        internal void ChooseImage()
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Görsel|*.png;*.jpg;*.jpeg";
                if (openFileDialog.ShowDialog(dialog.f) == DialogResult.OK)
                {
                    image = openFileDialog.FileName;
                }
            }
        }
    }
}
