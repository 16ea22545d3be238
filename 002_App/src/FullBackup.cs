/*
 * Creates and restores a full backup archive. Create gathers the records and whichever listed
 * extra files exist into memory, hashes each one, and writes the zip through a temporary file.
 * Restoring takes two calls in order. ValidateAndExtract checks the archive against its manifest,
 * unpacks it into a working folder and returns the migrated records. RestoreAuxiliary then copies
 * the unpacked extra files from that same folder to their live places.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

// Full backup (*.maayyedek): a zip with the records (kayitlar.xml), the settings, the operator accounts, the
// change history and the company's document settings and logo, plus a manifest of SHA-256 hashes. The licence file is never included.
internal static class FullBackup
{
    const string Data = "kayitlar.xml", Manifest = "manifest.json";
    static readonly string[] Auxiliary = { "ayarlar.xml", "operator-kullanicilari.xml", "IslemKayitlari/gecmis.log", "IslemKayitlari/gecmis.log.started" };
    static readonly string[] Company = { "sirket-bilgileri.xml", "sirket-logo.png" };

    // Company files live beside the records, the others in the settings folder.
    static string PathOf(string name, string dataFolder) { return Company.Contains(name) ? Path.Combine(dataFolder ?? AppMode.DataFolder, name) : Path.Combine(Preferences.Folder, name.Replace('/', Path.DirectorySeparatorChar)); }

    /// <summary>
    /// Hashes are Base64 SHA-256 of the exact bytes put into the zip, compared as text on restore.
    /// </summary>
    static string Sha(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(bytes)); }

    public static void Create(string file, DataSet db, string dataFolder = null)
    {
        var files = new Dictionary<string, byte[]>();
        // The schema is written with the records, but restore reads them with IgnoreSchema into
        // the program's own schema.
        using (var data = new MemoryStream()) { db.WriteXml(data, XmlWriteMode.WriteSchema); files[Data] = data.ToArray(); }
        foreach (string name in Auxiliary.Concat(Company))
        {
            string source = PathOf(name, dataFolder);
            // Missing files are left out of both the archive and the manifest. FileShare.ReadWrite
            // lets a file still held open for writing elsewhere be read.
            if (File.Exists(source)) using (var s = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (var m = new MemoryStream()) { s.CopyTo(m); files[name] = m.ToArray(); }
        }
        var manifest = new Dictionary<string, object> { { "format", "fenriren-tam-yedek" }, { "version", 1 }, { "created", DateTime.Now.ToString("o") }, { "files", files.ToDictionary(f => f.Key, f => (object)Sha(f.Value)) } };
        // Building the zip under a .tmp name leaves an existing backup at the target intact until
        // the new archive is fully written.
        string temp = file + ".tmp";
        using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            foreach (var f in files) using (Stream s = zip.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
            using (var w = new StreamWriter(zip.CreateEntry(Manifest).Open())) w.Write(new JavaScriptSerializer().Serialize(manifest));
        }
        if (File.Exists(file)) File.Delete(file);
        File.Move(temp, file);
    }

    public static DataSet ValidateAndExtract(string file, string directory)
    {
        Directory.CreateDirectory(directory);
        using (var zip = ZipFile.OpenRead(file))
        {
            ZipArchiveEntry manifestEntry = zip.GetEntry(Manifest);
            // Both the manifest and the records entry are required.
            if (manifestEntry == null || zip.GetEntry(Data) == null) throw new Exception("Seçilen dosya geçerli bir tam yedek değil.");
            Dictionary<string, object> manifest;
            using (var r = new StreamReader(manifestEntry.Open())) manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            object listed; if (!manifest.TryGetValue("files", out listed) || !(listed is Dictionary<string, object>)) throw new Exception("Yedek içeriği okunamadı.");
            foreach (var f in (Dictionary<string, object>)listed)
            {
                // Only the fixed file names are accepted, so each extraction target is one of
                // those known relative paths inside the directory. Zip entries not listed in the
                // manifest are ignored.
                if (f.Key != Data && !Auxiliary.Contains(f.Key) && !Company.Contains(f.Key)) throw new Exception("Yedekte beklenmeyen dosya var: " + f.Key);
                ZipArchiveEntry entry = zip.GetEntry(f.Key);
                if (entry == null) throw new Exception("Yedekte eksik dosya var: " + f.Key);
                byte[] bytes; using (Stream s = entry.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
                // A mismatch stops the restore, but files handled earlier in the loop stay written
                // in the directory.
                if (Sha(bytes) != Convert.ToString(f.Value)) throw new Exception("Yedek dosyası bozulmuş veya değiştirilmiş: " + f.Key);
                string target = Path.Combine(directory, f.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, bytes);
            }
        }
        // The records are loaded into a fresh schema and migrated, so a backup of older data gains
        // the current tables, columns and customer links.
        DataSet restored = Store.Schema();
        restored.ReadXml(Path.Combine(directory, Data), XmlReadMode.IgnoreSchema);
        Accounts.Migrate(restored);
        return restored;
    }

    public static void RestoreAuxiliary(string directory, string dataFolder)
    {
        foreach (string name in Auxiliary.Concat(Company))
        {
            string source = Path.Combine(directory, name.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(source)) continue;
            string target = PathOf(name, dataFolder);
            // The history here already continues the backup's chain (same installation): keep the longer record.
            if (name.StartsWith("IslemKayitlari/") && File.Exists(target) && File.ReadAllText(target).StartsWith(File.ReadAllText(source))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }
        Audit.Event("Tam Yedek Geri Yükleme", "Ayarlar, şirket bilgileri, operatör hesapları ve işlem geçmişi yedekten geri yüklendi.");
    }
}
