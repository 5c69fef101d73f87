namespace NorsaTec;

/// <summary>
/// Tears down a DNS registration exactly once: deregister, wait for the
/// callback, then free. Later calls do nothing.
/// </summary>
internal sealed class DnsLifetime
{
    private int _stopped;

    public bool Freed { get; private set; }

    public int DeregisterCalls { get; private set; }

    public bool CallbackFinished { get; private set; }

    /// <summary>
    /// Returns whether the callback finished; false when already stopped.
    /// </summary>
    public bool Stop(Action deregister, Func<bool> waitForCallback, Action free)
    {
        // The atomic swap lets only the first caller through, even across threads; later calls run
        // no delegate and return false.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return false;

        DeregisterCalls++;
        deregister();
        // Free runs after the wait even when the wait reports the callback unfinished.
        CallbackFinished = waitForCallback();
        free();
        Freed = true;
        return CallbackFinished;
    }
}
