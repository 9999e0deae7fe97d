/*
 * Checks LoginData's membership rules and AiQuotaService's quota-message helpers. Dates are built
 * from the machine clock so the cases hold on any day. The tests cover when a membership counts as
 * active, how the member type is derived when the type string is missing, how a stale or skewed
 * clock sync affects features, and which server messages mean the daily quota is used up.
 */
using VeldaRex.Services;
using Xunit;

namespace VeldaRex.Tests;

public class MembershipTests
{
    [Fact]
    public void MemberIsActiveUntilTheEndOfItsLastDay()
    {
        // An end date without a time of day is expected to count through the whole of that day, so
        // today's date is still active.
        var today = new LoginData { IsLogin = true, MemberTypeStr = "月卡", EndDateStr = DateTime.Now.ToString("yyyy-MM-dd") };
        Assert.Equal(MemberType.Month, today.MemberType);
        Assert.True(today.IsMemberActive);
        Assert.True(today.CanUseFeatures);

        Assert.False(new LoginData { IsLogin = false, MemberTypeStr = "年卡", EndDateStr = "2999-01-01" }.IsMemberActive);
        // With a time of day given, a minute in the past has already expired.
        Assert.False(new LoginData { IsLogin = true, MemberTypeStr = "vip", EndDateStr = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss") }.IsMemberActive);
        // The expiry time wins over the end date.
        Assert.False(new LoginData { IsLogin = true, MemberTypeStr = "vip", EndDateStr = "2999-01-01", MemberExpireTimeStr = "2000-01-01 00:00:00" }.IsMemberActive);
    }

    [Fact]
    public void MemberTypeFallsBackToTheTimeLeft()
    {
        // Without a type string the type comes from the time left: 400 days gives Year, 45 Month,
        // 2 Day, and a past date Trial.
        LoginData For(double days) => new() { EndDateStr = DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss") };
        Assert.Equal(MemberType.Year, For(400).MemberType);
        Assert.Equal(MemberType.Month, For(45).MemberType);
        Assert.Equal(MemberType.Day, For(2).MemberType);
        Assert.Equal(MemberType.Trial, For(-1).MemberType);
        Assert.Equal(MemberType.Trial, new LoginData { MemberTypeStr = "试用" }.MemberType);
    }

    [Fact]
    public void StaleClockSyncBlocksFeatures()
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        LoginData Synced(long localMs) => new() { IsLogin = true, MemberTypeStr = "year", EndDateStr = "2999-01-01", ServerTimeMs = localMs, LocalTimeMs = localMs };
        Assert.True(Synced(now).CanUseFeatures);
        // The sync counts as stale both when it lies two hours in the future and when it is eight
        // days old. A LoginData that never synced is not stale.
        Assert.True(Synced(now + 2 * 3600_000L).IsSyncStale);
        Assert.True(Synced(now - 8 * 24 * 3600_000L).IsSyncStale);
        Assert.False(Synced(now - 8 * 24 * 3600_000L).CanUseFeatures);
        Assert.False(new LoginData().IsSyncStale);

        // The server clock runs an hour ahead of this machine, so an expiry thirty minutes from now has passed.
        var ahead = Synced(now);
        ahead.ServerTimeMs = now + 3600_000L;
        ahead.EndDateStr = DateTime.Now.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss");
        Assert.False(ahead.IsMemberActive);
    }

    [Fact]
    public void QuotaExhaustedMessages()
    {
        // Messages that say today's uses are gone, or that give a per-day count, mean exhausted; a
        // bare mention of a daily limit does not.
        Assert.True(AiQuotaService.IsQuotaExhausted("今日已用完"));
        Assert.True(AiQuotaService.IsQuotaExhausted("每日限 50 次"));
        Assert.False(AiQuotaService.IsQuotaExhausted("每日限额"));
        Assert.False(AiQuotaService.IsQuotaExhausted(""));
        // When the message carries a count, the friendly text repeats it as a per-day figure;
        // otherwise it has none.
        Assert.Contains("（50 次/天）", AiQuotaService.FriendlyExhaustedMessage("每日限 50 次"));
        Assert.DoesNotContain("次/天", AiQuotaService.FriendlyExhaustedMessage("今日已用完"));
    }
}
