/*
 * Runs the update check; an error is shown only for a check the user started and is dropped
 * otherwise.
 */
using System;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    private void CheckAppUpdate(bool manual)
    {
        try { DesktopUpdater.CheckAndDownload(this); }
        catch (Exception ex) { if (manual) MessageBox.Show(this, ex.Message, "Güncelleme Kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
