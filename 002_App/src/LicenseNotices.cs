/*
 * Picks the one license warning to show, or null when none applies, testing in a fixed priority:
 * an unreadable record, a clock set back, the offline policy's dates, then the trial window.
 */
using System;

internal static class LicenseNotices {
    public static string For(OfflinePolicy p,long trial,long now,long highWater,bool damaged){
        if(damaged)return"Lisans kaydı okunamadı. Destek ile iletişime geçin.";
        // A tolerance of 300000 ms (five minutes, in the same milliseconds as the day divisor
        // below) allows small clock drift before the clock is treated as set back.
        if(now < highWater-300000L)return"Bilgisayar tarihini kontrol edin. Uygulama salt okunur durumda.";
        if(p!=null){
            if(now < p.startsAt)return"Lisans başlangıç tarihi bekleniyor.";
            if(OfflineLicense.IsPerpetual(p))return null;
            if(now>=p.expiresAt)return"Lisans süreniz doldu. Yenileme için destek alabilirsiniz.";
            long r=p.expiresAt-now;if(r>30L*24*3600*1000)return null;
            // Days round up, so 1.5 days left (129600000 ms) shows 2.
            return"Lisansınızın bitmesine "+Math.Ceiling(r/86400000.0)+" gün kaldı. Yenileme için destek alabilirsiniz.";
        }
        if(!OfflineLicense.TrialAllowed(trial,now,highWater))return"Deneme süreniz doldu. Devam etmek için giriş ekranından lisans yükleyin.";
        return null;
    }
}
