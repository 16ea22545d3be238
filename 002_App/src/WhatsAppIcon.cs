/*
 * Loads the embedded PNG once, copies it into a Bitmap so the resource stream can close, and
 * caches it for every caller.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

internal static class WhatsAppIcon
{
    static System.Drawing.Image icon;
    public static System.Drawing.Image Get() {
        if(icon!=null) return icon;
        using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("WhatsAppIcon.png"))
            using(Image img=Image.FromStream(s)) icon=new Bitmap(img);
        return icon;
    }
}
