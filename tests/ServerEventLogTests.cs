/*
 * Checks the dedicated server's event log end to end. GAME_DATA_DIR is pointed at a new temporary
 * folder, then the log is enabled and two connects and a disconnect are recorded. The test expects
 * events.jsonl in that folder with one JSON object per line and no raw client address anywhere.
 * Both connects come from one host on different ports, so they must carry the same hashed ip
 * value. The variable is cleared in finally so later tests do not read this folder.
 */
using System.IO;
using System.Text.Json;
using Xunit;

/// <summary>The dedicated server's event log.</summary>
public class ServerEventLogTests
{
    [Fact]
    public void WritesOneJsonLinePerEventWithTheAddressHashed()
    {
        // A GUID-named folder keeps this run from reading an events.jsonl written by another run.
        string dir = Path.Combine(Path.GetTempPath(), "evlog_" + System.Guid.NewGuid().ToString("N"));
        System.Environment.SetEnvironmentVariable("GAME_DATA_DIR", dir);
        try
        {
            ServerEventLog.Enable();
            Assert.True(ServerEventLog.Enabled);
            ServerEventLog.Connect(7, "203.0.113.9:5555");
            ServerEventLog.Connect(8, "203.0.113.9:6666");
            ServerEventLog.Disconnect(7);
            // The file is read right after the calls, so each event must already be written to
            // disk when its call returns.
            string[] lines = File.ReadAllLines(Path.Combine(dir, "events.jsonl"));
            Assert.DoesNotContain(lines, l => l.Contains("203.0.113.9"));
            var events = System.Array.ConvertAll(lines, l => JsonDocument.Parse(l).RootElement);
            var connects = System.Array.FindAll(events, e => e.GetProperty("ev").GetString() == "connect");
            Assert.Equal(2, connects.Length);
            // The same address hashes alike whatever its port.
            Assert.Equal(connects[0].GetProperty("ip").GetString(), connects[1].GetProperty("ip").GetString());
            Assert.Contains(events, e => e.GetProperty("ev").GetString() == "disconnect");
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
        }
    }
}
