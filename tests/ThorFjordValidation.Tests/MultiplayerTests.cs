/*
 * Drives two separate game processes, a host and a farmhand, through their consoles to check how
 * multiplayer validation reacts when peers connect. Connect reserves a free loopback port, starts
 * the host and waits for its save, then starts the farmhand joining that port and waits until both
 * log a connection. ConsoleProgram runs SMAPI.dll from the built folder under dotnet and collects
 * standard output into a locked buffer. WaitFor polls that buffer for up to 30 seconds and fails
 * the test with the whole output. Each test types commands in a set order and waits for the
 * expected line before typing the next.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ThorFjordValidation.Tests;

public class MultiplayerTests
{
    [Fact]
    public void Single_player_is_refused_and_a_farmhand_is_enrolled_then_told_the_host_failed_at_fixture_setup()
    {
        // A single in-process game has no co-op save loaded, so the multiplayer command is refused
        // outright.
        var single = new TestGame();
        single.Run("tf_test multiplayer confirm");
        Assert.Contains("Multiplayer validation requires a loaded co-op save", single.Log);

        // Both peers share one copied folder, so their pack inventories match and the build check
        // passes.
        string path = TestGame.CopyGameFolder();
        var (host, farmhand) = Connect(path, path);
        using (host)
        using (farmhand)
        {
            host.Type("tf_test multiplayer confirm");
            // Typed while the multiplayer probe is pending, so the full run must be refused.
            host.Type("tf_test all confirm");
            host.WaitFor("Finish or abort multiplayer probes before starting tf_test all.");
            farmhand.Type("tf_test multiplayer confirm");
            // The host reaches fixture setup and fails there.
            host.WaitFor("Multiplayer validation failed: System.InvalidOperationException: Missing QuantumFarm multiplayer fixture API.");
            farmhand.WaitFor("ERROR Thor's Fjord Validation] Multiplayer validation failed: System.InvalidOperationException: Missing QuantumFarm");
            farmhand.Type("tf_test multiplayer status");
            farmhand.WaitFor("[multiplayer] FAILED;");
            farmhand.Type("tf_test multiplayer abort");
        }
        // Read after both processes are disposed, when their output is complete.
        Assert.DoesNotContain("different runtime build", host.Output);
        // The peers share one folder, so both peers' reports end up under the same Saves tree, one
        // per peer.
        var reports = Directory.GetFiles(Path.Combine(path, "StardewValley-v2", "Saves"), "multiplayer-*.json", SearchOption.AllDirectories);
        Assert.Equal(2, reports.Length);
        Assert.All(reports, report => Assert.Contains("\"state\": \"FAILED\"", File.ReadAllText(report)));
    }

    [Fact]
    public void A_farmhand_with_another_package_in_Mods_v2_is_refused_as_a_different_build()
    {
        // Each peer gets its own copy, so an extra package can be placed in the farmhand's copy
        // only.
        string hostPath = TestGame.CopyGameFolder(), farmhandPath = TestGame.CopyGameFolder();
        // The added zip holds only a manifest, yet it changes the farmhand's package inventory.
        using (var extra = ZipFile.Open(Path.Combine(farmhandPath, "Mods-v2", "Extra.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(extra.CreateEntry("FjordExtra/manifest.json").Open()))
            writer.Write("{ \"Name\": \"Fjord Extra\", \"Author\": \"someone\", \"Version\": \"1.0.0\", \"UniqueID\": \"someone.FjordExtra\" }");

        var (host, farmhand) = Connect(hostPath, farmhandPath);
        using (host)
        using (farmhand)
        {
            host.Type("tf_test multiplayer confirm");
            farmhand.Type("tf_test multiplayer confirm");
            host.WaitFor("has a different runtime build/inventory. Install the same built pack on all peers.");
            farmhand.WaitFor("has a different runtime build/inventory");
        }
        // The build mismatch stops validation before fixture setup is reached.
        Assert.DoesNotContain("Missing QuantumFarm", host.Output);
    }

    private static (ConsoleProgram Host, ConsoleProgram Farmhand) Connect(string hostPath, string farmhandPath)
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
        // host process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var host = new ConsoleProgram(hostPath, "--host", port);
        host.WaitFor("Save loaded");
        var farmhand = new ConsoleProgram(farmhandPath, "--join", port);
        host.WaitFor("connected.");
        farmhand.WaitFor("connected.");
        return (host, farmhand);
    }

    /// <summary>The stand-in SMAPI console program in its own process, typed into like a player would.</summary>
    private sealed class ConsoleProgram : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new();

        public ConsoleProgram(string gamePath, string mode, int port)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string argument in new[] { Path.Combine(TestGame.BuiltPath, "SMAPI.dll"), "--game-path", gamePath, mode, port.ToString() })
                start.ArgumentList.Add(argument);
            process = Process.Start(start)!;
            // Output lines arrive on a background thread while the test thread reads Output, so
            // both take the same lock.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Type(string line) => process.StandardInput.WriteLine(line);

        public void WaitFor(string text)
        {
            var clock = Stopwatch.StartNew();
            // Each check takes a fresh snapshot; the loop ends early once the text appears.
            while (!Output.Contains(text) && clock.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(20);
            // On timeout the assertion message is the full output, so the failing log shows in the
            // test result.
            Assert.True(Output.Contains(text), Output);
        }

        public void Dispose()
        {
            // Closing standard input ends the console's input; a process still running after 5
            // seconds is killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(5000))
                process.Kill();
        }
    }
}
