// Password check of the main user before destructive actions (Preferences holds the hash).
internal static class SecurityService { public static bool VerifyPassword(string password) { return Preferences.Verify(Preferences.Username, password); } }
