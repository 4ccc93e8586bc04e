/*
 * Holds the one update candidate from the latest check together with its payload and a verified
 * flag. A candidate stays usable only while it is the exact object Store returned for the current
 * generation; BeginCheck discards it. GetVerified succeeds only after MarkVerified with no
 * BeginDownload or Store since.
 */
namespace Conflux.Launcher;

internal sealed class UpdateSelection<T> where T : class
{
    private long generation;
    private UpdateCandidate? current;
    private T? payload;
    private bool verified;

    public long BeginCheck()
    {
        current = null;
        payload = null;
        verified = false;
        return ++generation;
    }

    public UpdateCandidate Store(long request, string version, T payload)
    {
        // Results from a check older than the latest BeginCheck are refused.
        if (request != generation) throw new InvalidOperationException("This update check has been replaced.");
        this.payload = payload;
        verified = false;
        return current = new UpdateCandidate(version);
    }

    public T Get(UpdateCandidate candidate)
    {
        // Reference equality is used because records compare by value, so another candidate with
        // the same version is still rejected.
        if (!ReferenceEquals(current, candidate) || payload is null)
            throw new InvalidOperationException("This update is no longer available. Retry the update check.");
        return payload;
    }

    public void MarkVerified(UpdateCandidate candidate)
    {
        _ = Get(candidate);
        verified = true;
    }

    public T BeginDownload(UpdateCandidate candidate)
    {
        var result = Get(candidate);
        verified = false;
        return result;
    }

    public T GetVerified(UpdateCandidate candidate)
    {
        var result = Get(candidate);
        if (!verified) throw new InvalidOperationException("The update has not been verified.");
        return result;
    }
}
