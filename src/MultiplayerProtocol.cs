/*
 * Defines ordered message checks for multiplayer probes. Each client's MultiplayerInbox admits the
 * host's probe packets only in strict sequence, and a MultiplayerBarrier on the host collects one
 * reply per participant for the current step. Both match run, save and step fields from
 * MultiplayerPacket, and they return false for anything out of place instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StardewModdingAPI;

namespace ThorFjordValidation;

internal sealed class MultiplayerBarrier {
    private readonly string run;
    private readonly string save;
    private readonly HashSet<long> participants;
    private readonly Dictionary<long, Dictionary<string, string>> replies;

    public MultiplayerBarrier(string runId, string saveId, IEnumerable<long> participants) {
        run = runId;
        save = saveId;
        this.participants = participants.ToHashSet();
        replies = [];
    }

    public int Step { get; private set; }
    /// <summary>
    /// An empty participant set never completes.
    /// </summary>
    public bool Complete => participants.Count > 0 && replies.Count == participants.Count;
    public IReadOnlyDictionary<long, Dictionary<string, string>> Replies => replies;

    /// <summary>
    /// Clearing the replies and raising Step makes a late reply for the previous step fail the Step
    /// check in Accept; Step starts at 0.
    /// </summary>
    public void Advance() {
        ++Step;
        replies.Clear();
    }

    public bool Accept(long sender, MultiplayerPacket packet) {
        if (packet.RunId != run || packet.SaveId != save || packet.Step != Step || packet.Kind != "reply" ||
            !participants.Contains(sender) || replies.ContainsKey(sender))
            return false;
        // Values are copied into a new ordinal dictionary, so later changes to the packet do not
        // alter the stored reply.
        replies.Add(sender, new(packet.Values, StringComparer.Ordinal));
        return true;
    }
}

internal sealed class MultiplayerInbox {
    private readonly string nonce;
    private readonly string save;
    private readonly long hostId;
    private string? run;
    private int step;
    private int segment;

    public MultiplayerInbox(string nonce, string saveId, long hostId) {
        this.nonce = nonce;
        save = saveId;
        this.hostId = hostId;
    }

    public bool Accept(long sender, MultiplayerPacket packet) {
        if (sender != hostId || packet.SaveId != save || packet.Nonce != nonce || string.IsNullOrEmpty(packet.RunId) || packet.Kind != "probe")
            return false;
        // The first probe, or one with a higher segment, must be step 1 and starts a new run.
        // Example: segment 2 step 1 sets step to 1, and step 2 then passes, while a repeated 2, a
        // jump to 4, a lower segment or another run in the same segment fails.
        if (run is null || packet.Segment > segment) {
            if (packet.Step != 1) return false;
            run = packet.RunId;
            segment = packet.Segment;
            step = 0;
        }
        if (packet.Segment != segment || packet.RunId != run || packet.Step != step + 1)
            return false;
        step = packet.Step;
        return true;
    }
}

public sealed class MultiplayerPacket {
    public string Kind { get; set; } = "";
    public string RunId { get; set; } = "";
    public string SaveId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public int Step { get; set; }
    public int Segment { get; set; }
    public string Action { get; set; } = "";
    public string Location { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.Ordinal);
}
