/*
 * Maps a fixed set of model labels to images embedded in the assembly and returns the chosen image
 * as a Base64 string. Lookup trims the label and ignores case; an unknown label or a resource
 * absent from the assembly gives false with an empty image. Names builds a new array on each read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

static class ModelCatalog
{
    static readonly Dictionary<string,string> Images = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
    {
        {"MT 625","ModelAssets.MT_625.png"},{"MT 732","ModelAssets.MT_732.png"},
        {"MT 1840","ModelAssets.MT_1840.png"},{"MT-X 1840","ModelAssets.MTX_1840.png"},
        {"MT 1845","ModelAssets.MT_1845.png"},{"MRT 2260","ModelAssets.MRT_2260.png"},
        {"MRT 2660","ModelAssets.MRT_2660.png"},{"MRT 3060","ModelAssets.MRT_3060.png"},
        {"MRT 3570","ModelAssets.MRT_3570.png"},{"MRT 4080","ModelAssets.MRT_4080.png"}
    };
    public static string[] Names { get { return new[] {"MT 625","MT 732","MT 1840","MT-X 1840","MT 1845","MRT 2260","MRT 2660","MRT 3060","MRT 3570","MRT 4080"}; } }
    public static bool TryImage(string model, out string image)
    {
        image = "";
        string resource; if (!Images.TryGetValue((model ?? "").Trim(), out resource)) return false;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            // GetManifestResourceStream returns null when no resource has that name.
            if (s == null) return false;
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); image = Convert.ToBase64String(m.ToArray()); return true; }
        }
    }
}
