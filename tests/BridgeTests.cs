using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

public class BridgeTests
{
    static readonly string Exe = typeof(BridgeTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Bridge").Value;

    /// <summary>
    /// Runs the bridge under Mono as the launcher does: one line a request on standard input, the
    /// replies read from standard output until it ends.
    /// </summary>
    static List<string> Run(string args, params string[] lines)
    {
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using (var bridge = Process.Start(start))
        {
            foreach (var line in lines) bridge.StandardInput.WriteLine(line);
            bridge.StandardInput.Close();
            var replies = bridge.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
            Assert.True(bridge.WaitForExit(30000));
            return replies;
        }
    }
    static string SelfTest(string line) { return Assert.Single(Run("--selftest", line)); }

    [Fact]
    public void HelloAnswersWithProtocolAndBuild()
    {
        var reply = JsonDocument.Parse(Assert.Single(Run("", "{\"command\":\"hello\",\"requestId\":1}"))).RootElement;
        Assert.Equal("hello", reply.GetProperty("phase").GetString());
        Assert.Equal(2, reply.GetProperty("protocol").GetInt32());
        Assert.Matches("^[0-9a-f]{12}$", reply.GetProperty("build").GetString());
        Assert.Equal(1, reply.GetProperty("requestId").GetInt32());
        Assert.True(reply.GetProperty("complete").GetBoolean());
    }

    [Fact]
    public void RefusesBeforeTouchingAnyWindow()
    {
        var replies = Run("", "not json",
            "{\"command\":\"status\",\"requestId\":2}",
            "{\"command\":\"start\",\"requestId\":3}",
            "{\"command\":\"init\",\"requestId\":4,\"pid\":\"abc\",\"hwnd\":1}",
            "{\"command\":\"init\",\"requestId\":5,\"pid\":2147483647,\"hwnd\":1}",
            "{\"command\":\"init\",\"requestId\":6,\"pid\":" + Environment.ProcessId + ",\"hwnd\":1,\"exe\":\"/no/such/emulator\"}");
        Assert.Equal(6, replies.Count);
        Assert.StartsWith("{\"phase\":\"error\",\"code\":\"unknown\",", replies[0]);
        Assert.EndsWith("\"requestId\":0,\"complete\":true}", replies[0]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"unknown\",\"message\":\"Invalid multiplayer command.\",\"requestId\":2,\"complete\":true}", replies[1]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"unknown\",\"message\":\"Invalid multiplayer command.\",\"requestId\":3,\"complete\":true}", replies[2]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"adapter-rejected\",\"message\":\"Invalid session.\",\"requestId\":4,\"complete\":true}", replies[3]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"emulator-closed\",\"message\":\"Emulator closed.\",\"requestId\":5,\"complete\":true}", replies[4]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"adapter-rejected\",\"message\":\"Emulator process mismatch.\",\"requestId\":6,\"complete\":true}", replies[5]);
    }
}
