/*
 * Keeps a signed offline license, a trial start time and a clock high-water mark in a JSON cache
 * file, and decides from these whether the app may write. Load reads and verifies the cache once;
 * Tick raises the high-water mark and saves it, and RequireWrite runs Tick before checking
 * CanWrite. OfflineTelemetry posts the payload built by Heartbeat on a pool thread, and
 * ApplyRemote merges the server reply into the cache. A remote freeze blocks writing, and a valid
 * remote license permits it whatever the local license says. Import replaces the local license
 * after signature, company and expiry checks.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

/// <summary>
/// Times are Unix milliseconds on the scale of OfflineLicense.Now, and the lower-case property
/// names become the JSON keys.
/// </summary>
public class OfflineHeartbeatPayload {
    public string installationId { get; set; }
    public string installationSecret { get; set; }
    public string companyId { get; set; }
    public string companyName { get; set; }
    public string contactName { get; set; }
    public string phone { get; set; }
    public string licenseType { get; set; }
    public long startedAt { get; set; }
    public long expiresAt { get; set; }
    public bool perpetual { get; set; }
    public string appVersion { get; set; }
    public long passwordResetAppliedAt { get; set; }
}
/// <summary>
/// ApplyRemote copies every field into the cache, so a key missing from the reply arrives as false
/// or 0 and clears that piece of remote state.
/// </summary>
public class OfflineHeartbeatReply {
    public bool ok { get; set; }
    public bool frozen { get; set; }
    public bool hasRemoteLicense { get; set; }
    public bool remotePerpetual { get; set; }
    public long remoteExpiresAt { get; set; }
    public long updatedAt { get; set; }
    public long passwordResetAt { get; set; }
}

internal static class OfflineLicense {
    /// <summary>
    /// IsPerpetual tests exact equality, so any other expiry, even a later one, is treated as a
    /// dated license.
    /// </summary>
    public const long PerpetualExpiresAt = 253402214399999L;
    public static bool IsPerpetual(OfflinePolicy p) { return p != null && p.expiresAt == PerpetualExpiresAt; }
    /// <summary>
    /// Seven days in milliseconds: 7 × 86,400,000 = 604,800,000.
    /// </summary>
    public const long TrialDuration = 7L * 24 * 60 * 60 * 1000;
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static OfflinePolicy policy;
    static OfflineCache cache;
    /// <summary>
    /// Set when loading or saving fails; it forces read-only mode, makes Import refuse and stops
    /// Tick from writing.
    /// </summary>
    static bool damaged;
    public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MakineDefteri", "Lisans");
    /// <summary>
    /// Milliseconds since the Unix epoch in UTC; every stored timestamp uses this scale.
    /// </summary>
    public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds; } }
    /// <summary>
    /// Reads the embedded key resource on each access; a missing resource yields a null stream, and
    /// the StreamReader constructor then throws.
    /// </summary>
    static string PublicKey { get { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("license-public.xml")) using (StreamReader r = new StreamReader(s)) return r.ReadToEnd(); } }
    /// <summary>
    /// Checks the RSA SHA-256 signature over the decoded payload bytes before parsing them, then
    /// checks the policy fields; it throws on any failure and never returns null.
    /// </summary>
    public static OfflinePolicy Verify(string raw) {
        OfflineEnvelope env = json.Deserialize<OfflineEnvelope>(raw);
        byte[] payload = Convert.FromBase64String(env.payload);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(env.signature))) throw new Exception("Lisans imzası geçersiz.");
        }
        OfflinePolicy p = json.Deserialize<OfflinePolicy>(Encoding.UTF8.GetString(payload));
        if (p.version != 1 || p.product != "fenriren-offline" || string.IsNullOrWhiteSpace(p.companyId) || string.IsNullOrWhiteSpace(p.companyName) || p.expiresAt <= p.startsAt) throw new Exception("Lisans bilgileri geçersiz.");
        return p;
    }
    /// <summary>
    /// The window is startsAt inclusive to expiresAt exclusive, and the clock may lag the
    /// high-water mark by at most 300000 ms; with highWater 1,000,000, a now of 700,000 passes and
    /// 699,999 fails.
    /// </summary>
    public static bool Allowed(OfflinePolicy p, long now, long highWater) { return p != null && now >= p.startsAt && now < p.expiresAt && now >= highWater - 300000; }
    /// <summary>
    /// A start of 0 is refused; with start 1,000 the trial lasts while now − 1,000 is below
    /// TrialDuration.
    /// </summary>
    public static bool TrialAllowed(long start, long now, long highWater) { return start > 0 && now >= start && now - start < TrialDuration && now >= highWater - 300000; }
    /// <summary>
    /// A remote license counts only when it is perpetual or carries a positive expiry.
    /// </summary>
    static bool HasRemoteLicense { get { return cache != null && cache.remoteLicense && (cache.remotePerpetual || cache.remoteExpiresAt > 0); } }
    static bool RemoteAllowed(long now) { return HasRemoteLicense && !cache.remoteFrozen && (cache.remotePerpetual || now < cache.remoteExpiresAt) && now >= cache.highWater - 300000; }
    public static bool IsTrial { get { return !damaged && cache != null && policy == null && !HasRemoteLicense; } }
    /// <summary>
    /// A freeze blocks writing first; after that, a valid remote license suffices, and otherwise
    /// the local license, or the trial when no license is loaded, decides.
    /// </summary>
    public static bool CanWrite { get { return !damaged && cache != null && !cache.remoteFrozen && (RemoteAllowed(Now) || (policy != null ? Allowed(policy, Now, cache.highWater) : TrialAllowed(cache.trialStartedAt, Now, cache.highWater))); } }
    /// <summary>
    /// Checks run in this order: damaged, clock moved back, frozen, remote, trial, local. Days left
    /// are rounded up, so 1.2 days shows as 2.
    /// </summary>
    public static string Summary {
        get {
            if (damaged) return "Lisans kaydı okunamadı • Destek gerekli • Salt okunur";
            if (Now < cache.highWater - 300000) return "Bilgisayar tarihi geri alınmış • Salt okunur";
            if (cache.remoteFrozen) return "Hesap merkezden donduruldu • Destek ile iletişime geçin • Salt okunur";
            if (HasRemoteLicense) {
                if (cache.remotePerpetual) return "Merkezden tanımlı ömür boyu lisans • Tüm özellikler açık";
                if (Now >= cache.remoteExpiresAt) return "Merkezden tanımlı lisansın süresi doldu • Salt okunur";
                return "Merkezden tanımlı lisans • " + Math.Ceiling((cache.remoteExpiresAt - Now) / 86400000.0) + " gün kaldı";
            }
            if (policy == null) {
                // Damage, clock rollback, freeze and remote license have all been ruled out above,
                // so a false CanWrite here means the trial has run out.
                if (!CanWrite) return "7 günlük deneme süresi sona erdi • Lisans yükleyin • Salt okunur";
                return "7 günlük deneme • " + Math.Ceiling((cache.trialStartedAt + TrialDuration - Now) / 86400000.0) + " gün kaldı • Tüm özellikler açık";
            }
            if (Now < policy.startsAt) return policy.companyName + " • Lisans başlangıç tarihi bekleniyor";
            if (IsPerpetual(policy)) return policy.companyName + " • Ömür boyu lisans • Tüm özellikler açık";
            if (Now >= policy.expiresAt) return policy.companyName + " • Lisans süresi doldu • Salt okunur";
            return policy.companyName + " • " + Math.Ceiling((policy.expiresAt - Now) / 86400000.0) + " gün kaldı";
        }
    }
    public static string Notice {
        get {
            if (cache != null && cache.remoteFrozen) return "Hesabınız merkezden donduruldu. Yeniden etkinleştirme için destek ile iletişime geçin.";
            if (HasRemoteLicense && RemoteAllowed(Now)) return null;
            // When no cache exists, zero stands for the trial start and the current time for the
            // high-water mark.
            return LicenseNotices.For(policy, cache == null ? 0 : cache.trialStartedAt, Now, cache == null ? Now : cache.highWater, damaged);
        }
    }
    /// <summary>
    /// Reports the trial window when no local license is loaded, and the license window otherwise;
    /// of the remote state, only the last applied password reset time is sent.
    /// </summary>
    public static OfflineHeartbeatPayload Heartbeat() {
        if (cache == null) return null;
        long start = policy == null ? cache.trialStartedAt : policy.startsAt;
        long end = policy == null ? cache.trialStartedAt + TrialDuration : policy.expiresAt;
        return new OfflineHeartbeatPayload {
            installationId = cache.installationId,
            installationSecret = cache.installationSecret,
            companyId = policy == null ? "" : policy.companyId,
            companyName = policy == null ? Preferences.OnlineCompanyName ?? "" : policy.companyName,
            contactName = Preferences.FullName ?? "",
            phone = Preferences.Phone ?? "",
            licenseType = policy == null ? "Deneme" : (IsPerpetual(policy) ? "Ömür Boyu" : "Lisanslı"),
            startedAt = start, expiresAt = end, perpetual = policy != null && IsPerpetual(policy),
            appVersion = "2.03", passwordResetAppliedAt = cache.remotePasswordResetAt
        };
    }
    public static void ApplyRemote(OfflineHeartbeatReply reply) {
        if (reply == null || cache == null) return;
        cache.remoteFrozen = reply.frozen;
        cache.remoteLicense = reply.hasRemoteLicense;
        cache.remotePerpetual = reply.remotePerpetual;
        cache.remoteExpiresAt = reply.remoteExpiresAt;
        cache.remoteUpdatedAt = reply.updatedAt;
        // The reset is applied only for a newer timestamp, so a repeated reply does not apply it
        // twice.
        if (reply.passwordResetAt > cache.remotePasswordResetAt) { Preferences.ApplyRemotePasswordReset(); cache.remotePasswordResetAt = reply.passwordResetAt; }
        // This runs on the telemetry pool thread, so the cache is saved from there.
        Save();
    }
    public static void Load() {
        // Defaults are set first, so a missing file starts a fresh trial now.
        policy = null; cache = new OfflineCache { highWater = Now, trialStartedAt = Now }; damaged = false;
        string f = Path.Combine(Folder, "offline.dat");
        try {
            if (File.Exists(f)) {
                cache = json.Deserialize<OfflineCache>(File.ReadAllText(f));
                if (cache == null || cache.highWater <= 0) throw new Exception("Geçersiz kayıt");
                // Verify throws on a bad license, and the catch then marks the store as damaged.
                if (!string.IsNullOrEmpty(cache.license)) policy = Verify(cache.license);
                // A cache without a trial start and without a license gets one now.
                if (policy == null && cache.trialStartedAt == 0) cache.trialStartedAt = Now;
            }
            EnsureInstallationIdentity();
            // Also creates the file on the first run.
            Save();
        } catch { damaged = true; policy = null; }
    }
    static void EnsureInstallationIdentity() {
        if (string.IsNullOrWhiteSpace(cache.installationId)) cache.installationId = Guid.NewGuid().ToString("D");
        if (string.IsNullOrWhiteSpace(cache.installationSecret)) {
            var secret = new byte[32];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(secret);
            cache.installationSecret = Convert.ToBase64String(secret);
        }
    }
    static void Save() {
        Directory.CreateDirectory(Folder);
        string f = Path.Combine(Folder, "offline.dat");
        // Writes a temporary file first; when File.Replace throws IOException or
        // PlatformNotSupportedException, it falls back to copying over the target and deleting the
        // temporary file.
        string tmp = f + ".tmp"; File.WriteAllText(tmp, json.Serialize(cache));
        if (!File.Exists(f)) File.Move(tmp, f); else { try { File.Replace(tmp, f, null); } catch (IOException) { File.Copy(tmp, f, true); File.Delete(tmp); } catch (PlatformNotSupportedException) { File.Copy(tmp, f, true); File.Delete(tmp); } }
    }
    public static void Import(string path) {
        if (damaged) throw new Exception("Lisans kaydı bozulmuş. Destek ile iletişime geçin.");
        // Files over 64 KiB are refused before they are read.
        if (new FileInfo(path).Length > 65536) throw new Exception("Geçersiz lisans dosyası.");
        string raw = File.ReadAllText(path); OfflinePolicy p = Verify(raw);
        if (policy != null && policy.companyId != p.companyId) throw new Exception("Bu kurulum başka firmaya ait. Firma değişimi için destek alın.");
        // An equal expiry is accepted; only an earlier one is refused.
        if (policy != null && p.expiresAt < policy.expiresAt) throw new Exception("Bu dosya mevcut lisanstan daha eski.");
        OfflineCache old = cache;
        // Builds a new cache that carries over the identity, trial and remote state, swaps in the
        // new license text and raises the high-water mark to at least now.
        cache = new OfflineCache { license = raw, highWater = Math.Max(cache.highWater, Now), trialStartedAt = cache.trialStartedAt, installationId = cache.installationId, installationSecret = cache.installationSecret, remoteFrozen = cache.remoteFrozen, remoteLicense = cache.remoteLicense, remotePerpetual = cache.remotePerpetual, remoteExpiresAt = cache.remoteExpiresAt, remoteUpdatedAt = cache.remoteUpdatedAt, remotePasswordResetAt = cache.remotePasswordResetAt };
        // The policy changes only after the save succeeds; if it fails, the previous cache is
        // restored and the error rethrown.
        try { Save(); policy = p; OfflineTelemetry.Queue(true); } catch { cache = old; throw; }
    }
    /// <summary>
    /// A failed save marks the store as damaged, so the app stays read-only until the next Load.
    /// </summary>
    public static void Tick() { if (damaged || cache == null) return; cache.highWater = Math.Max(cache.highWater, Now); try { Save(); OfflineTelemetry.Queue(false); } catch { damaged = true; } }
    public static void RequireWrite() { Tick(); if (!CanWrite) throw new Exception("Geçerli lisans gerekli. Kayıtları görüntüleyebilir, CSV dışa aktarabilir ve yedekleyebilirsiniz."); }
}

internal static class OfflineTelemetry {
    /// <summary>
    /// Interval is 15 minutes; sending is 0 when idle and 1 while a send is in flight.
    /// </summary>
    const long Interval=15L*60*1000; static long lastAttempt; static int sending;
    public static void Queue(bool force) {
        // force skips the interval but not the in-flight guard, and lastAttempt is updated only
        // after the guard is taken.
        long now=OfflineLicense.Now; if(!force&&now-lastAttempt<Interval) return;
        if(Interlocked.Exchange(ref sending,1)!=0) return; lastAttempt=now;
        // Errors are discarded, and the flag is cleared in finally so that later sends can run.
        ThreadPool.QueueUserWorkItem(delegate { try { Send(); } catch {} finally { Interlocked.Exchange(ref sending,0); } });
    }
    static void Send() {
        OfflineHeartbeatPayload payload=OfflineLicense.Heartbeat();
        if(payload==null || string.IsNullOrWhiteSpace(payload.installationId) || string.IsNullOrWhiteSpace(payload.installationSecret)) return;
        // Sets TLS 1.2 for the whole process, not just this request.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        JavaScriptSerializer json=new JavaScriptSerializer(); string body=json.Serialize(payload);
        byte[] data=Encoding.UTF8.GetBytes(body);
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://app.fleet-service.example/api/offline-installations/heartbeat");
        // Connection and stream operations each time out after 10 seconds.
        request.Method="POST"; request.ContentType="application/json"; request.Timeout=10000; request.ReadWriteTimeout=10000; request.ContentLength=data.Length;
        using(Stream stream=request.GetRequestStream()) stream.Write(data,0,data.Length);
        using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) using(StreamReader reader=new StreamReader(response.GetResponseStream()))
            OfflineLicense.ApplyRemote(json.Deserialize<OfflineHeartbeatReply>(reader.ReadToEnd()));
    }
}

internal class AccountBalance {
    public decimal Net, Recent, Overdue;
    public int Oldest;
    /// <summary>
    /// Takes the first case that matches: any overdue amount, then any recent amount, then a
    /// negative net, and otherwise a closed account.
    /// </summary>
    public string Status { get { return Overdue>0 ? (7+" Günü Aştı") : Recent>0 ? "0–"+7+" Gün" : Net<0 ? "Müşteriye Borcumuz Var" : "Hesap Kapalı"; } }
    public Dictionary<string,decimal> JobRemaining = new Dictionary<string,decimal>();
}
internal class Debt {
    public string Id; public DateTime Date; public decimal Remaining; public bool Job;
}
