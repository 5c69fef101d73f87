/*
 * Tests the pairing pieces on their own: PairedStore saving sealed tokens, the rules and messages
 * of PairingCode, PairingLockout timing, and PairingAuthority refusing when the current code is
 * unusable. xUnit builds a new instance for each test, so every test gets its own temporary
 * folder, which Dispose deletes.
 */
using NorsaTec.Protocol;
using Xunit;

namespace NorsaTec.Tests;

public class PairingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("norsatec-").FullName;
    /// <summary>
    /// The test never creates the sub folder, so the store's first save has to make it.
    /// </summary>
    private string FilePath => Path.Combine(_folder, "sub", "paired.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void The_store_keeps_tokens_sealed_on_disk_and_reads_them_back()
    {
        var store = new PairedStore(FilePath, new ReversingProtector());
        store.Upsert("a", "iPad A", "token-a", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        store.Upsert("b", "iPad B", "token-b", new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
        // A second Upsert for a replaces its token, and a keeps its place ahead of b.
        store.Upsert("a", "iPad A", "token-a2", new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc));

        var text = File.ReadAllText(FilePath);
        // Only the reversed bytes reach the disk, never the plain token.
        Assert.DoesNotContain("token-a2", text);
        Assert.Contains("tokenProtected", text);

        var reloaded = new PairedStore(FilePath, new ReversingProtector());
        Assert.Equal(new[] { "a", "b" }, reloaded.Devices().Select(d => d.ClientId));
        Assert.Equal("token-a2", reloaded.Find("a")!.Token);
        // Lookup by client id is case-sensitive.
        Assert.Null(reloaded.Find("A"));
    }

    [Fact]
    public void A_token_that_will_not_unlock_drops_only_its_own_device()
    {
        // The file is written with one device and then loaded with a protector whose Unprotect
        // always throws.
        new PairedStore(FilePath, new ReversingProtector()).Upsert("a", "iPad A", "token-a");
        var logged = new List<string>();
        var store = new PairedStore(FilePath, new FailingProtector(), logged.Add);
        // The device that cannot be unsealed is left out and logged once under its name.
        Assert.Equal(0, store.Count);
        Assert.Contains("iPad A", Assert.Single(logged));

        File.WriteAllText(FilePath, "{ not json");
        logged.Clear();
        // Unreadable JSON gives an empty store and a single log entry instead of an exception.
        Assert.Equal(0, new PairedStore(FilePath, new ReversingProtector(), logged.Add).Count);
        Assert.Single(logged);
    }

    [Fact]
    public void Forget_forget_all_and_import()
    {
        var store = new PairedStore(FilePath, new ReversingProtector());
        // Only two entries count: a blank name becomes iPad, a repeated id keeps its first entry,
        // and an empty id or a blank token is skipped.
        Assert.Equal(2, store.Import(new[] { ("a", "", "t1"), ("b", "iPad B", "t2"), ("a", "again", "t3"), ("", "x", "t4"), ("c", "y", " ") }));
        Assert.Equal("iPad", store.Find("a")!.ClientName);
        Assert.Equal("t1", store.Find("a")!.Token);
        // An import never overwrites an id that is already stored, and such an entry counts as
        // zero.
        Assert.Equal(0, store.Import(new[] { ("b", "iPad B", "other") }));

        Assert.True(store.Forget("a"));
        Assert.False(store.Forget("a"));
        // A fresh store over the same file shows that the forget was saved.
        Assert.Equal(1, new PairedStore(FilePath, new ReversingProtector()).Count);

        // ForgetAll returns how many devices it removed.
        Assert.Equal(1, store.ForgetAll());
        Assert.Equal(0, new PairedStore(FilePath, new ReversingProtector()).Count);
    }

    [Fact]
    public void Pairing_codes_are_four_ascii_digits()
    {
        Assert.True(PairingCode.IsValid("0007"));
        Assert.False(PairingCode.IsValid("123"));
        Assert.False(PairingCode.IsValid("12345"));
        // A non-ASCII digit does not count as a digit.
        Assert.False(PairingCode.IsValid("12٣4"));
        Assert.False(PairingCode.IsValid(null));
        for (int i = 0; i < 50; i++) Assert.True(PairingCode.IsValid(PairingCode.Random()));

        Assert.Equal("Enter a 4-digit code.", PairingCode.Problem(""));
        // The digits check runs before the length check, so five characters with a letter get the
        // digits message.
        Assert.Equal("Use digits only (0 to 9).", PairingCode.Problem("12a45"));
        Assert.Equal("The code needs exactly 4 digits. You entered 5.", PairingCode.Problem("12345"));
        Assert.Null(PairingCode.Problem("1234"));

        Assert.True(PairingCode.Matches("1234", "1234"));
        Assert.False(PairingCode.Matches("1234", "1235"));
        // Codes of different lengths never match.
        Assert.False(PairingCode.Matches("1234", "12345"));
    }

    [Fact]
    public void The_lockout_locks_on_the_fifth_failure_and_forgets_once_it_lifts()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var lockout = new PairingLockout(() => now);
        // Four failures leave pairing unlocked.
        for (int i = 0; i < 4; i++) lockout.Failure();
        Assert.Equal(TimeSpan.Zero, lockout.Remaining());
        lockout.Failure();
        Assert.Equal(TimeSpan.FromSeconds(30), lockout.Remaining());

        // Exactly 30 s later the lock has lifted, and the failure count has started over.
        now += TimeSpan.FromSeconds(30);
        Assert.Equal(TimeSpan.Zero, lockout.Remaining());
        // The count started over: one more failure does not lock again.
        lockout.Failure();
        Assert.Equal(TimeSpan.Zero, lockout.Remaining());

        for (int i = 0; i < 3; i++) lockout.Failure();
        // A success clears the three earlier failures, so the next failure counts as the first.
        lockout.Success();
        lockout.Failure();
        Assert.Equal(TimeSpan.Zero, lockout.Remaining());

        // The remaining time rounds up to whole seconds, and a single second takes the singular.
        Assert.Equal("Too many wrong codes. Try again in 1 second.", PairingLockout.Message(TimeSpan.FromSeconds(0.2)));
        Assert.Equal("Too many wrong codes. Try again in 30 seconds.", PairingLockout.Message(TimeSpan.FromSeconds(29.1)));
    }

    [Fact]
    public void An_invalid_current_code_refuses_every_attempt()
    {
        var store = new PairedStore(FilePath, new ReversingProtector());
        var authority = new PairingAuthority(() => "", store);
        // With an empty current code, even an empty PIN is refused as BadPin.
        var decision = authority.Decide(new PairAttempt("a", "iPad", PairMethod.Pin, ""));
        Assert.False(decision.Accepted);
        Assert.Equal(PairRejectReason.BadPin, decision.Reason);
    }

    private sealed class FailingProtector : ITokenProtector
    {
        public byte[] Protect(byte[] plain) => plain;
        public byte[] Unprotect(byte[] sealedBytes) => throw new InvalidDataException("wrong user");
    }
}
