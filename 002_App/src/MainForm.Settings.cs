using System;
using System.Drawing;
using System.Windows.Forms;

// Settings page actions (Ayarlar, MainForm.Profile.cs): profile save, view toggles, the pages the settings rows open.
internal partial class MainForm : Form
{
    void SaveProfile(TextBox[] fields, ImagePicker image, CheckBox monthly, CheckBox advanced, Label status)
    {
        try
        {
            // The arguments are not in field order: fields[3] is passed first, then fields[0] to
            // fields[2], the image data, and fields[4].
            Preferences.SaveProfile(fields[3].Text, fields[0].Text, fields[1].Text, fields[2].Text, image.Data, fields[4].Text);
            fields[4].Text = ""; sidebarUsername.Text = Preferences.Username;
            // Session.Admin() runs before Audit.Actor is read, so later audit entries carry the
            // username the session reports after this save.
            Session.Admin(); Audit.Actor = Session.Username;
            status.ForeColor = Color.FromArgb(21, 128, 61); status.Text = "Profil kaydedildi.";
            // The page closes only on success. On failure it stays open with the error shown in
            // status.
            Form page = status.FindForm(); if (page != null) page.Close();
        }
        catch (Exception ex) { status.ForeColor = Color.Firebrick; status.Text = ex.Message; }
    }

    void ToggleMonthlyOverview()
    {
        // Turning monthly view on leaves the refresh to ApplyPeriodPreset. Turning it off
        // refreshes here, and only once periodReady is set.
        if (!Preferences.MonthlyView) { Preferences.SaveMonthlyView(true); ApplyPeriodPreset("Bu ay"); return; }
        Preferences.SaveMonthlyView(false); displayAll = true; SyncPeriodSelectors();
        if (periodReady) { FilterPeriodViews(); RefreshReport(); RefreshFleet(); RefreshAccounts(); RefreshSections(); }
    }

    void ToggleAdvancedFleetFeatures()
    {
        Preferences.SaveAdvancedFleet(!Preferences.AdvancedFleet);
        ApplyAdvancedFleetMode();
    }

    void ShowOperatorAccounts() { OpenTab(8); }

    void ShowChangeHistory() { OpenTab(6); }

    void Failure(string title, Exception ex)
    {
        MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
