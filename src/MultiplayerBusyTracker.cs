/*
 * Keeps the newest activity report from each sender and says whether that sender is busy. Accept
 * drops packets that don't match the run, save, step and the sender's nonce, then stores the
 * newest one; IsBusy reads only that stored entry.
 */
namespace ThorFjordValidation;

internal sealed class MultiplayerBusyTracker
{
    private readonly Dictionary<long, (long Sequence, DateTimeOffset SeenAt, string Reason)> activity = new();
    private string runId;
    private string saveId;
    private int step;
    private IReadOnlyDictionary<long, string> nonces;

    public MultiplayerBusyTracker(string run, string save, int step, IReadOnlyDictionary<long, string> nonces)
    {
        this.runId = run;
        this.saveId = save;
        this.step = step;
        this.nonces = nonces;
    }

    internal bool Accept(long sender, MultiplayerPacket packet, DateTimeOffset now)
    {
        string reason = packet.Values.GetValueOrDefault("reason", "");
        // Sequences must rise strictly per sender: after 7, a 7 or a 5 is rejected and an 8 is
        // accepted. Senders missing from nonces are always rejected.
        if (packet.Kind != "activity" || packet.RunId != runId || packet.SaveId != saveId || packet.Step != step || !nonces.TryGetValue(sender, out string? nonce) || packet.Nonce != nonce || reason is not ("event" or "menu" or "none") || !long.TryParse(packet.Values.GetValueOrDefault("sequence"), out long sequence) || sequence <= 0 || (activity.TryGetValue(sender, out var current) && sequence <= current.Sequence))
            return false;
        activity[sender] = new(sequence, now, reason);
        return true;
    }

    /// <summary>
    /// A stored "none" clears busy at once; otherwise busy lasts five seconds.
    /// </summary>
    internal bool IsBusy(long sender, DateTimeOffset now) => activity.TryGetValue(sender, out var current) && current.Reason != "none" && now >= current.SeenAt && now - current.SeenAt <= TimeSpan.FromSeconds(5);
}
