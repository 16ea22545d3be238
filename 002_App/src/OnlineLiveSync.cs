/*
 * Keeps a local XML data file in step with an online server: it pulls the server's snapshot into
 * the file, pushes the whole file back after local changes, and sends operator, announcement and
 * company-settings updates. A cached bearer token, reused for four minutes, backs every call. The
 * Connected flag raises ConnectionChanged only when its value flips. A pending push is recorded by
 * a marker file in the preferences folder holding a random id, and while that file exists, pulls
 * retry the push instead. A generation counter, bumped by each local push, lets FetchLatest and
 * CanApplyIncoming drop server data that was fetched before a newer local edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class OnlineLiveSync
{
    /// <summary>
    /// These are 0/1 flags set with Interlocked.Exchange, so at most one upload and one fetch run
    /// at a time; a caller that finds 1 returns without queuing anything.
    /// </summary>
    static int pushing, pulling;
    /// <summary>
    /// QueuePush increments this; a fetch records it before its request, and its result counts only
    /// if the value is still unchanged afterwards.
    /// </summary>
    static long localGeneration;
    /// <summary>
    /// lastXml is the last server snapshot seen, so FetchLatest reports only changed content;
    /// currentSource is the local file that RetryPending pushes.
    /// </summary>
    static string lastXml = "", currentSource = "", cachedToken = "";
    static DateTime tokenValidUntil = DateTime.MinValue;
    static readonly object tokenLock = new object(), markerLock = new object();
    public static bool Connected { get; private set; }
    public static event Action<bool> ConnectionChanged;

    public static void UseTls12() { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
    /// <summary>
    /// Clearing the token forces a fresh login on the next call; SetConnected(false) raises the
    /// event only if the state was connected.
    /// </summary>
    public static void Initialize(string source) { currentSource = source ?? ""; cachedToken = ""; tokenValidUntil = DateTime.MinValue; UseTls12(); SetConnected(false); }
    public static bool Ready() { return Preferences.OnlineUrl.Length > 0 && Preferences.OnlineCompanyId.Length > 0 && Preferences.OnlineUsername.Length > 0 && Preferences.OnlinePassword().Length > 0; }
    /// <summary>
    /// The handler is copied to a local first, so an unsubscribe from another thread between the
    /// null check and the call cannot cause a null call.
    /// </summary>
    static void SetConnected(bool value)
    {
        if (Connected == value) return;
        Connected = value;
        Action<bool> changed = ConnectionChanged;
        if (changed != null) changed(value);
    }
    /// <summary>
    /// Under tokenLock, concurrent callers wait for a single login and reuse its token. When the
    /// cache is empty or expired, it posts the stored username and password to /auth/login and
    /// keeps the returned token for four minutes. It throws if the response has no "token".
    /// </summary>
    static string Token()
    {
        lock (tokenLock)
        {
            if (cachedToken.Length > 0 && DateTime.UtcNow < tokenValidUntil) return cachedToken;
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string,string>{{"username",Preferences.OnlineUsername},{"password",Preferences.OnlinePassword()}});
            Dictionary<string,object> response = new JavaScriptSerializer().DeserializeObject(OnlineSyncDialog.PostJson(Preferences.OnlineUrl + "/auth/login", json, null)) as Dictionary<string,object>;
            if (response == null || !response.ContainsKey("token")) throw new Exception("Canlı sunucu oturumu açılamadı.");
            cachedToken = Convert.ToString(response["token"]); tokenValidUntil = DateTime.UtcNow.AddMinutes(4); SetConnected(true); return cachedToken;
        }
    }
    /// <summary>
    /// The username is trimmed and lowercased. Users are matched case-insensitively on original, or
    /// on the new username when original is null; a match is updated by id with PUT, otherwise a
    /// new Operator is created with POST. For example, original "Ali" and username " Veli "
    /// searches for "Ali" and sends "veli". name must be non-null.
    /// </summary>
    public static void SaveOperator(string original, string username, string name, string password, bool active)
    {
        if (!Ready()) throw new Exception("Önce Ayarlar > Online Senkronizasyonu bölümünden online firmaya bağlanın.");
        UseTls12();
        username = (username ?? "").Trim().ToLowerInvariant();
        JavaScriptSerializer ser = new JavaScriptSerializer();
        string token = Token();
        System.Collections.IList users = ser.DeserializeObject(OnlineSyncDialog.Get(Preferences.OnlineUrl + "/api/company/users", token)) as System.Collections.IList;
        Dictionary<string,object> existing = null;
        if (users != null) foreach (object o in users) { Dictionary<string,object> user = o as Dictionary<string,object>; if (user != null && string.Equals(Convert.ToString(user["username"]), original ?? username, StringComparison.OrdinalIgnoreCase)) { existing = user; break; } }
        Dictionary<string,object> payload = new Dictionary<string,object>{{"fullName",name.Trim()},{"username",username},{"password",password ?? ""},{"role","Operator"},{"isActive",active}};
        string json = ser.Serialize(payload);
        if (existing == null) OnlineSyncDialog.PostJson(Preferences.OnlineUrl + "/api/company/users", json, token);
        else OnlineSyncDialog.PutJson(Preferences.OnlineUrl + "/api/company/users/" + Convert.ToString(existing["id"]), json, token);
        SetConnected(true);
    }
    /// <summary>
    /// The company id is URL-escaped because it goes into the query string.
    /// </summary>
    static string PullUrl() { return Preferences.OnlineUrl + "/api/company/desktop-sync?companyId=" + Uri.EscapeDataString(Preferences.OnlineCompanyId); }
    public static void SendAnnouncement(string title, string message)
    {
        if (!Ready()) throw new Exception("Duyuru göndermek için önce Online Senkronizasyonu bağlantısını kurun.");
        // title and message must be non-null, since they are trimmed; targetOperatorId is sent as
        // JSON null.
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"title",title.Trim()},{"message",message.Trim()},{"targetOperatorId",null}});
        OnlineSyncDialog.PostJson(Preferences.OnlineUrl + "/api/company/announcements", json, Token()); SetConnected(true);
    }

    /// <summary>
    /// Returns at once; the PUT runs on the thread pool, and failures only mark the sync
    /// disconnected and write the log, so the caller is not told. paymentBank is always sent empty.
    /// </summary>
    public static void QueueCompanySettings()
    {
        if (!Ready()) return;
        ThreadPool.QueueUserWorkItem(delegate(object _) {
            try
            {
                UseTls12();
                Dictionary<string,object> payload = new Dictionary<string,object> {
                    {"phone",Preferences.Phone ?? ""}, {"paymentBank","" },
                    {"paymentIban",Preferences.OfficialPaymentIban ?? ""}, {"paymentAccountHolder",Preferences.OfficialPaymentHolder ?? ""},
                    {"personalPaymentIban",Preferences.PersonalPaymentIban ?? ""}, {"personalPaymentAccountHolder",Preferences.PersonalPaymentHolder ?? ""},
                    {"reminderText",Preferences.ReminderTemplate ?? ""}
                };
                OnlineSyncDialog.PutJson(Preferences.OnlineUrl + "/api/company/settings", new JavaScriptSerializer().Serialize(payload), Token());
                SetConnected(true);
            }
            catch (Exception ex) { SetConnected(false); Log(ex); }
        });
    }
    static string PendingFile() { return Path.Combine(Preferences.Folder, "online-sync-pending.txt"); }
    static bool HasPending() { return File.Exists(PendingFile()); }
    /// <summary>
    /// This is a text check, not a parse: the data must be non-blank, contain an inline
    /// "&lt;xs:schema" and a NewDataSet or MakineDefteri element.
    /// </summary>
    static bool ValidXml(string xml)
    {
        return !string.IsNullOrWhiteSpace(xml) && xml.IndexOf("<xs:schema", StringComparison.OrdinalIgnoreCase) >= 0
            && (xml.IndexOf("<NewDataSet", StringComparison.OrdinalIgnoreCase) >= 0 || xml.IndexOf("<MakineDefteri", StringComparison.OrdinalIgnoreCase) >= 0);
    }
    /// <summary>
    /// Runs synchronously. When the pending marker exists, it retries the push and skips the
    /// download, so unsent local edits are not overwritten.
    /// </summary>
    public static void PullLatest(string target)
    {
        currentSource = target;
        if (!Ready()) { SetConnected(false); return; }
        if (HasPending()) { RetryPending(); return; }
        try
        {
            UseTls12();
            string xml = OnlineSyncDialog.Get(PullUrl(), Token());
            if (!ValidXml(xml)) throw new Exception("Sunucudan geçerli WelriNor verisi alınamadı.");
            // The data is written to a temp file first, so a failed write leaves the target
            // untouched; UTF8Encoding(true) writes a byte-order mark.
            lastXml = xml; string tmp = target + ".sunucu.tmp";
            File.WriteAllText(tmp, xml, new UTF8Encoding(true));
            // The previous file is kept as ".sunucu-oncesi" before it is replaced.
            if (File.Exists(target)) File.Copy(target, target + ".sunucu-oncesi", true);
            // File.Move fails when the destination exists, so the old file is deleted first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
            SetConnected(true);
        }
        catch (Exception ex) { SetConnected(false); Log(ex); }
    }
    /// <summary>
    /// Asynchronous. received runs on a thread-pool thread with the XML and the generation captured
    /// before the request; CanApplyIncoming takes that generation to decide whether the data may
    /// still be applied. On failure, the token is cleared so the next call logs in again.
    /// </summary>
    public static void FetchLatest(Action<string, long> received)
    {
        if (!Ready()) { SetConnected(false); return; }
        if (HasPending()) { RetryPending(); return; }
        if (Interlocked.Exchange(ref pulling, 1) != 0) return;
        long requestedGeneration = Interlocked.Read(ref localGeneration);
        ThreadPool.QueueUserWorkItem(delegate(object a)
        {
            try
            {
                UseTls12();
                string token = Token();
                SetConnected(true);
                string xml = OnlineSyncDialog.Get(PullUrl(), token);
                if (!ValidXml(xml)) throw new Exception("Sunucudan geçerli WelriNor verisi alınamadı.");
                // For example, if the fetch starts at generation 5 and a local edit raises it to
                // 6, the result is dropped; it is also dropped while a push is pending.
                if (requestedGeneration != Interlocked.Read(ref localGeneration) || HasPending()) return;
                // Identical snapshots do not call received again.
                if (xml != lastXml) { lastXml = xml; if (received != null) received(xml, requestedGeneration); }
            }
            catch (Exception ex) { SetConnected(false); lock(tokenLock) { cachedToken=""; tokenValidUntil=DateTime.MinValue; } Log(ex); }
            finally { Interlocked.Exchange(ref pulling, 0); }
        });
    }
    /// <summary>
    /// True only when no push has been queued since that fetch, no marker is pending and no upload
    /// is running.
    /// </summary>
    public static bool CanApplyIncoming(long generation)
    {
        return generation == Interlocked.Read(ref localGeneration) && !HasPending() && Volatile.Read(ref pushing) == 0;
    }
    /// <summary>
    /// The generation is bumped before any other check, so a fetch already in flight is discarded
    /// even if this push cannot start.
    /// </summary>
    public static void QueuePush(string source)
    {
        currentSource = source; Interlocked.Increment(ref localGeneration);
        if (!Ready() || !File.Exists(source)) { SetConnected(false); return; }
        Directory.CreateDirectory(Preferences.Folder);
        // Each call writes a new id, so an upload started earlier, which compares against the id
        // it read, leaves this newer marker in place for a later retry.
        lock (markerLock) File.WriteAllText(PendingFile(), Guid.NewGuid().ToString("N"));
        BeginPush(source);
    }
    /// <summary>
    /// Called from pulls while the marker exists; it needs a currentSource that still exists on
    /// disk.
    /// </summary>
    static void RetryPending()
    {
        if (!Ready() || string.IsNullOrEmpty(currentSource) || !File.Exists(currentSource)) SetConnected(false);
        else BeginPush(currentSource);
    }
    static void BeginPush(string source)
    {
        // If an upload is already running, this returns and the marker stays, so RetryPending
        // pushes again on a later pull.
        if (Interlocked.Exchange(ref pushing, 1) != 0) return;
        string generation = "";
        // The id is read before queuing so completion can tell whether a newer push arrived
        // meanwhile; it stays empty if the read fails.
        try { generation = File.ReadAllText(PendingFile()); } catch {}
        ThreadPool.QueueUserWorkItem(delegate(object a)
        {
            try
            {
                // Merge rapid edits/deletes into one request; all XML snapshots are complete.
                Thread.Sleep(250);
                UseTls12();
                string token = Token();
                SetConnected(true);
                // The whole file is uploaded with live=true.
                OnlineSyncDialog.Upload(Preferences.OnlineUrl + "/api/admin/companies/" + Preferences.OnlineCompanyId + "/import-desktop?live=true", token, source);
                // The marker is deleted only if it still holds the id read before this upload;
                // file errors are ignored and leave the marker for a retry.
                try { lock (markerLock) if (File.Exists(PendingFile()) && File.ReadAllText(PendingFile()) == generation) File.Delete(PendingFile()); } catch {}
            }
            catch (Exception ex)
            {
                SetConnected(false);
                // Any failure drops the token, so the next call logs in afresh.
                lock (tokenLock) { cachedToken = ""; tokenValidUntil = DateTime.MinValue; }
                Log(ex);
            }
            finally { Interlocked.Exchange(ref pushing, 0); }
        });
    }
    /// <summary>
    /// Each write overwrites the file, so only the latest error, with local time, is kept.
    /// </summary>
    static void Log(Exception ex) { try { File.WriteAllText(Path.Combine(Preferences.Folder, "online-sync-error.log"), DateTime.Now + " " + ex.Message); } catch {} }
}
