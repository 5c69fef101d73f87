namespace NorsaTec.Protocol;

/// <summary>
/// Stops the 4-digit code being guessed. After too many wrong attempts pairing
/// locks for a while, which is what keeps 10000 possible codes from being just
/// 10000 connections waiting to happen.
///
/// Clocked through a delegate so the cooldown can be tested without sleeping.
/// </summary>
public sealed class PairingLockout
{
    /// <summary>How long one lockout lasts. Long enough to make guessing slow, short enough to recover.</summary>
    public static readonly TimeSpan LockFor = TimeSpan.FromSeconds(30);

    /// <summary>Wrong attempts allowed before the lock comes on.</summary>
    public const int MaxFailures = 5;

    private readonly Func<DateTime> _now;
    private readonly object _gate = new();

    private int _failures;
    private DateTime _lockedUntil = DateTime.MinValue;

    public PairingLockout(Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>How much longer pairing stays locked; zero once it is open again.</summary>
    public TimeSpan Remaining()
    {
        lock (_gate)
        {
            var left = _lockedUntil - _now();
            if (left > TimeSpan.Zero) return left;

            // Lock over: forget the old failures so one typo next time is not already halfway to locking.
            if (_lockedUntil != DateTime.MinValue)
            {
                _lockedUntil = DateTime.MinValue;
                _failures = 0;
            }
            return TimeSpan.Zero;
        }
    }

    /// <summary>Records a wrong code, locking once the limit is reached.</summary>
    public void Failure()
    {
        lock (_gate)
        {
            // The fifth wrong code locks for 30 seconds. Calling this while locked pushes the end
            // out again, since the count stays at or above the limit.
            if (++_failures >= MaxFailures)
            {
                _lockedUntil = _now() + LockFor;
            }
        }
    }

    /// <summary>A right code clears everything.</summary>
    public void Success()
    {
        lock (_gate)
        {
            _failures = 0;
            _lockedUntil = DateTime.MinValue;
        }
    }

    /// <summary>How to say "wait" to somebody locked out, accurate to the second.</summary>
    public static string Message(TimeSpan remaining)
    {
        // Rounded up and never below 1, so 0.2 s reads "1 second" and 29.1 s reads "30 seconds".
        int seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
        return $"Too many wrong codes. Try again in {seconds} {(seconds == 1 ? "second" : "seconds")}.";
    }
}
