// Stand-in for SMAPI 4's console log: `[HH:mm:ss LEVEL Source] message` lines.
using StardewValley.Logging;

namespace StardewModdingAPI.Framework;

public sealed class Monitor : IMonitor, IGameLogger {
    private readonly string source;
    private readonly TextWriter output;

    public Monitor(string source, TextWriter output) {
        this.source = source;
        this.output = output;
    }

    public void Log(string message, LogLevel level = LogLevel.Trace) {
        // Trace is dropped; SMAPI still writes it to its log file.
        if (level == LogLevel.Trace)
            return;
        lock (output) {
            output.WriteLine($"[{DateTime.Now:HH:mm:ss} {level.ToString().ToUpperInvariant(),-5} {source}] {message}");
            output.Flush();
        }
    }

    public void Info(string message) => Log(message, LogLevel.Info);
}
