using System;
using System.Drawing;
using System.Windows.Forms;

// WhatsApp support button (green, "WhatsApp Destek Hattı"); Support.CreateButton sets its size and click.
internal class SupportButton : RoundedButton
{
    public SupportButton()
    {
        Text = "WhatsApp Destek Hattı"; BackColor = Color.FromArgb(21, 128, 61); ForeColor = Color.White; MenuIcon = 9;
        Font = new Font("Segoe UI", 10f, FontStyle.Bold); FlatAppearance.BorderSize = 0; TextAlign = ContentAlignment.MiddleCenter;
    }
}
