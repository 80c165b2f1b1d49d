// Stand-in for SMAPI's console program: starts the stand-in game, then runs each line typed on standard input as a command until input ends.
using StardewModdingAPI.Framework;

string gamePath = AppContext.BaseDirectory;
CoopLink? link = null;
for (int index = 0; index + 1 < args.Length; index += 2) {
    switch (args[index]) {
        case "--game-path": gamePath = args[index + 1]; break;
        case "--host": link = CoopLink.Host(int.Parse(args[index + 1])); break;
        case "--join": link = CoopLink.Join(int.Parse(args[index + 1])); break;
        default: Console.Error.WriteLine($"Unknown option {args[index]}. Options: --game-path DIR, --host PORT, --join PORT."); return 1;
    }
}

var core = new SCore(gamePath, Console.Out);
core.Start(link);
bool inputEnded = false;
new Thread(() => {
    while (Console.ReadLine() is { } line)
        core.QueueCommand(line);
    inputEnded = true;
}) { IsBackground = true }.Start();

var clock = System.Diagnostics.Stopwatch.StartNew();
for (long tick = 0; !Volatile.Read(ref inputEnded); tick++) {
    core.Tick();
    int wait = (int)(tick * 1000 / 60 - clock.ElapsedMilliseconds);
    if (wait > 0)
        Thread.Sleep(wait);
}
core.Tick();
link?.Dispose();
return 0;
