/*
 * Keeps operator logins in an XML file in the preferences folder, with each password stored as a
 * random salt and a PBKDF2 hash. Authenticate looks up an active account by case-insensitive name
 * and compares a recomputed hash. Put creates or edits an account, validates the name, and writes
 * the whole list back through Audit.Write.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class OperatorUsers
{
    static string PathName
    {
        get { return Path.Combine(Preferences.Folder, "operator-kullanicilari.xml"); }
    }

    static byte[] Derive(string password, byte[] salt)
    {
        // PBKDF2 with 100,000 iterations, producing 32 bytes. Put and Authenticate must use the
        // same settings, or stored hashes will stop matching.
        using (var d = new Rfc2898DeriveBytes(password, salt, 100000)) return d.GetBytes(32);
    }

    public static OperatorAccount[] Load()
    {
        // No file means no accounts. A missing Aktif attribute counts as active.
        if (!File.Exists(PathName)) return new OperatorAccount[0];
        return XElement.Load(PathName).Elements("Kullanici").Select(x => new OperatorAccount
        {
            Username = (string)x.Attribute("KullaniciAdi"),
            Name = (string)x.Attribute("AdSoyad"),
            Plate = (string)x.Attribute("Plaka"),
            Active = (bool?)x.Attribute("Aktif") ?? true,
            Salt = (string)x.Element("Salt"),
            Hash = (string)x.Element("Hash")
        }).ToArray();
    }

    static void Save(OperatorAccount[] users)
    {
        var x = new XElement("OperatorKullanicilari", users.Select(u => new XElement("Kullanici", new XAttribute("KullaniciAdi", u.Username), new XAttribute("AdSoyad", u.Name), new XAttribute("Plaka", u.Plate), new XAttribute("Aktif", u.Active), new XElement("Salt", u.Salt), new XElement("Hash", u.Hash))));
        Directory.CreateDirectory(Preferences.Folder); Audit.Write(PathName, p => x.Save(p), "Operatör Kullanıcıları", "Kullanıcı listesi güncellendi.");
    }

    public static OperatorAccount Authenticate(string username, string password)
    {
        // The name is trimmed and matched without regard to case, so " Ali " matches "ali".
        // Inactive accounts and accounts without a salt or hash cannot log in.
        var user = Load().FirstOrDefault(x => x.Active && string.Equals(x.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user == null || string.IsNullOrEmpty(user.Salt) || string.IsNullOrEmpty(user.Hash)) return null;
        var computed = Derive(password, Convert.FromBase64String(user.Salt));
        // Every byte is compared without stopping at the first mismatch, and a length difference
        // alone makes diff nonzero.
        var expected = Convert.FromBase64String(user.Hash); int diff = computed.Length ^ expected.Length;
        for (int i = 0; i < Math.Min(computed.Length, expected.Length); i++) diff |= computed[i] ^ expected[i];
        return diff == 0 ? user : null;
    }

    public static void Put(string original, string username, string name, string plate, string password, bool active)
    {
        // Names are stored trimmed and lowercased, and must be at least 3 characters. The master
        // user's name cannot be reused.
        username = username.Trim().ToLowerInvariant(); name = name.Trim(); plate = plate.Trim();
        if (username.Length < 3 || name.Length == 0 || plate.Length == 0) throw new Exception("Kullanıcı adı, operatör adı ve makine zorunludur.");
        if (string.Equals(username, Preferences.Username, StringComparison.OrdinalIgnoreCase)) throw new Exception("Bu kullanıcı adı ana kullanıcıya aittir.");
        var users = Load().ToList();
        // original selects the account being edited. If nothing matches, a new account is created,
        // and then a password of at least 8 characters is required.
        var old = users.FirstOrDefault(x => string.Equals(x.Username, original, StringComparison.OrdinalIgnoreCase));
        if (users.Any(x => x != old && string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase))) throw new Exception("Bu kullanıcı adı zaten kullanılıyor.");
        if (old == null)
        {
            if (password.Length < 8) throw new Exception("Online parola en az 8 karakter olmalı.");
            old = new OperatorAccount(); users.Add(old);
        }
        old.Username = username; old.Name = name; old.Plate = plate; old.Active = active;
        // An empty password on an edit keeps the existing salt and hash. A new password gets a
        // fresh 16-byte salt.
        if (password.Length > 0)
        {
            if (password.Length < 8) throw new Exception("Online parola en az 8 karakter olmalı.");
            var salt = new byte[16]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            old.Salt = Convert.ToBase64String(salt); old.Hash = Convert.ToBase64String(Derive(password, salt));
        }
        Save(users.ToArray());
    }
}
