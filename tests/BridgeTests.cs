/*
 * Drives the built bridge as a child process under Mono and checks its line-by-line JSON replies.
 * Run writes each request line to standard input, closes it, then collects every non-empty output
 * line as one reply. Some tests use the normal mode and inspect whole replies, such as the hello
 * handshake and the error replies to bad requests. The rest pass "--selftest", where each request
 * names a helper function with "fn" and gets back {"ok":...,"result":...}. SelfTest compares these
 * replies in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// The bridge's path comes from an AssemblyMetadata attribute keyed "Bridge" on this test
    /// assembly, and First throws if no such attribute exists.
    /// </summary>
    static readonly string Exe = typeof(BridgeTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Bridge").Value;

    /// <summary>
    /// Runs the bridge under Mono as the launcher does: one line a request on standard input, the
    /// replies read from standard output until it ends.
    /// </summary>
    static List<string> Run(string args, params string[] lines)
    {
        // The path is quoted so spaces in it survive. Any mode flag follows it, and an empty args
        // string runs the normal request mode.
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using (var bridge = Process.Start(start))
        {
            foreach (var line in lines) bridge.StandardInput.WriteLine(line);
            // Closing input marks the end of the requests, so a bridge that reads until end of
            // input can finish and close its output.
            bridge.StandardInput.Close();
            // Reading all output before waiting for exit keeps a full output pipe from stalling
            // the child. Blank lines are dropped, so each element is one reply.
            var replies = bridge.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Allows 30000 ms for exit after output ends and fails the test if the bridge is still
            // running.
            Assert.True(bridge.WaitForExit(30000));
            return replies;
        }
    }
    /// <summary>
    /// Sends every case's request to one self-test run and expects each case's reply in order.
    /// </summary>
    static void SelfTest(params (string request, string reply)[] cases)
    {
        // Sequence equality checks both order and count, so a missing or extra reply fails.
        Assert.Equal(cases.Select(c => c.reply), Run("--selftest", cases.Select(c => c.request).ToArray()));
    }

    [Fact]
    public void HelloAnswersWithProtocolAndBuild()
    {
        // Assert.Single fails unless exactly one reply came back. The reply must echo requestId 1
        // and carry protocol 2 and a 12-character lowercase hex build.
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
        // Replies come back in request order. The unparsable first line gets requestId 0, since no
        // id could be read from it. "status" and "start" before any init are refused as invalid
        // commands. A non-numeric pid gives "Invalid session". A pid of int.MaxValue gives
        // "emulator-closed". The test's own pid with a nonexistent exe path gives a process
        // mismatch.
        var replies = Run("", "not json",
            "{\"command\":\"status\",\"requestId\":2}",
            "{\"command\":\"start\",\"requestId\":3}",
            "{\"command\":\"init\",\"requestId\":4,\"pid\":\"abc\",\"hwnd\":1}",
            "{\"command\":\"init\",\"requestId\":5,\"pid\":2147483647,\"hwnd\":1}",
            "{\"command\":\"init\",\"requestId\":6,\"pid\":" + Environment.ProcessId + ",\"hwnd\":1,\"exe\":\"/no/such/emulator\"}");
        Assert.Equal(6, replies.Count);
        // Only the ends of the first reply are fixed, so its message text may vary.
        Assert.StartsWith("{\"phase\":\"error\",\"code\":\"unknown\",", replies[0]);
        Assert.EndsWith("\"requestId\":0,\"complete\":true}", replies[0]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"unknown\",\"message\":\"Invalid multiplayer command.\",\"requestId\":2,\"complete\":true}", replies[1]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"unknown\",\"message\":\"Invalid multiplayer command.\",\"requestId\":3,\"complete\":true}", replies[2]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"adapter-rejected\",\"message\":\"Invalid session.\",\"requestId\":4,\"complete\":true}", replies[3]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"emulator-closed\",\"message\":\"Emulator closed.\",\"requestId\":5,\"complete\":true}", replies[4]);
        Assert.Equal("{\"phase\":\"error\",\"code\":\"adapter-rejected\",\"message\":\"Emulator process mismatch.\",\"requestId\":6,\"complete\":true}", replies[5]);
    }

    [Fact]
    public void ClassifyTakesTheFirstRuleThatMatches()
    {
        // The second case expects the same code for upper-case "TRAVERSAL", so the match ignores
        // case. Text that matches no rule falls to "unknown".
        SelfTest(("""{"fn":"classify","message":"Traversal server timed out"}""", """{"ok":true,"result":"traversal-failed"}"""),
            ("""{"fn":"classify","message":"Could not reach the TRAVERSAL server"}""", """{"ok":true,"result":"traversal-failed"}"""),
            ("""{"fn":"classify","message":"Something else went wrong"}""", """{"ok":true,"result":"unknown"}"""));
    }

    [Fact]
    public void BufferFollowsTheWorstReadablePing()
    {
        // "100 ms" still counts as 100, and a list with no readable ping gives 2. The pair 2500
        // and 30 expects 4, far below the 60 expected for 1000 alone.
        SelfTest(("""{"fn":"buffer","pings":["100 ms","40"]}""", """{"ok":true,"result":9}"""),
            ("""{"fn":"buffer","pings":["n/a",""]}""", """{"ok":true,"result":2}"""),
            ("""{"fn":"buffer","pings":["2500","30"]}""", """{"ok":true,"result":4}"""),
            ("""{"fn":"buffer","pings":["1000"]}""", """{"ok":true,"result":60}"""));
    }

    [Fact]
    public void ModalPicksTheActionForKnownDialogs()
    {
        // Null fields are left out of each result, such as code in the NKit and question cases.
        // The "accept" value is the box text to tick before pressing the button. A known title
        // like "Traversal Error" is enough on its own and becomes the message.
        SelfTest(("""{"fn":"modal","system":"wii","title":"Connection","texts":["Traversal"]}""", """{"ok":true,"result":null}"""),
            ("""{"fn":"modal","system":"3ds","title":"Error","texts":["Incorrect password. Try again."]}""", """{"ok":true,"result":{"code":"wrong-password","message":"Incorrect password. Try again.","button":"OK"}}"""),
            ("""{"fn":"modal","system":"3ds","title":"Error","texts":["Something else"]}""", """{"ok":true,"result":null}"""),
            ("""{"fn":"modal","system":"wii","title":"NKit Warning","texts":[]}""", """{"ok":true,"result":{"button":"OK","accept":"I am aware of the risks"}}"""),
            ("""{"fn":"modal","system":"gamecube","title":"Question","texts":["Not all players have the game. Start anyway?"]}""", """{"ok":true,"result":{"message":"Not all players have the game. Start anyway?","button":"No","notice":"game-mismatch"}}"""),
            ("""{"fn":"modal","system":"wii","title":"Traversal Error","texts":[]}""", """{"ok":true,"result":{"code":"traversal-failed","message":"Traversal Error","button":"OK"}}"""));
    }

    /// <summary>
    /// In reading order every five cells make a player: name, status text, ping, mapping and
    /// revision. A later cell with coordinates still starts a new player, and that player has
    /// unknown status.
    /// </summary>
    [Fact]
    public void PlayersAreBuiltFromTheGridOrInReadingOrder()
    {
        // Trusted headers in their own order, grid placement and an empty row skipped.
        SelfTest(("""{"fn":"players","role":"host","startEnabled":true,"headers":["Player","Ping","Game Status"],"cells":[{"name":"Ann","row":0,"column":0},{"name":"20","row":0,"column":1},{"name":"OK","row":0,"column":2},{"name":"","row":1,"column":0},{"name":"Bob","row":2,"column":0},{"name":"30","row":2,"column":1},{"name":"OK","row":2,"column":2}]}""",
                """{"ok":true,"result":{"players":[{"name":"Ann","status":"ok","statusText":"OK","ping":"20","mapping":"","revision":""},{"name":"Bob","status":"ok","statusText":"OK","ping":"30","mapping":"","revision":""}],"canStart":true}}"""),
            // One header alone isn't trusted, and one cell without coordinates places all in reading order.
            ("""{"fn":"players","role":"host","startEnabled":true,"headers":["Player"],"cells":[{"name":"Cid"},{"name":"Wrong hash"},{"name":"50"},{"name":""},{"name":"r1"},{"name":"Dee","row":0,"column":0}]}""",
                """{"ok":true,"result":{"players":[{"name":"Cid","status":"wrong-hash","statusText":"Wrong hash","ping":"50","mapping":"","revision":"r1"},{"name":"Dee","status":"unknown","statusText":"","ping":"","mapping":"","revision":""}],"canStart":false}}"""));
    }

    [Fact]
    public void GameIsChosenByIdThenByUniqueName()
    {
        // IDs match after trimming and ignoring case. An entry that ends with the ID wins over one
        // followed by more text. A name shared by two entries gives -1. A single entry is taken
        // whatever its name. An ID that is given but not found gives -1, even when the name
        // matches.
        SelfTest(("""{"fn":"game","names":["Game A (GALE01)","Game B (GMSE01)"],"gameId":" gmse01 "}""", """{"ok":true,"result":{"index":1,"onlyItem":false}}"""),
            ("""{"fn":"game","names":["Game (GALE01), Revision 1","Game (GALE01)"],"gameId":"GALE01"}""", """{"ok":true,"result":{"index":1,"onlyItem":false}}"""),
            ("""{"fn":"game","names":["Other (GMSE01)","Some Game: Two (ABCD01)"],"game":"Some Game: Two"}""", """{"ok":true,"result":{"index":1,"onlyItem":false}}"""),
            ("""{"fn":"game","names":["Game (GALE01)","Game (GALE02)"],"game":"Game"}""", """{"ok":true,"result":{"index":-1,"onlyItem":false}}"""),
            ("""{"fn":"game","names":["Anything"],"game":"Else"}""", """{"ok":true,"result":{"index":0,"onlyItem":true}}"""),
            ("""{"fn":"game","names":["Game (GALE01)"],"gameId":"GMSE01","game":"Game"}""", """{"ok":true,"result":{"index":-1,"onlyItem":false}}"""));
    }

    [Fact]
    public void AddressMembersCodesAndUnknownFunctions()
    {
        // Eight hex characters give "dolphin-code". IPv4 and bracketed IPv6 with a port give
        // "direct", and a host name gives an empty result. Members are parsed only from a
        // "connected" title.
        SelfTest(("""{"fn":"address","address":"1A2B3C4D"}""", """{"ok":true,"result":"dolphin-code"}"""),
            ("""{"fn":"address","address":"127.0.0.1:24872"}""", """{"ok":true,"result":"direct"}"""),
            ("""{"fn":"address","address":"[::1]:24872"}""", """{"ok":true,"result":"direct"}"""),
            ("""{"fn":"address","address":"host.example:24872"}""", """{"ok":true,"result":""}"""),
            ("""{"fn":"members","title":"Room (3/8 members) - connected"}""", """{"ok":true,"result":{"count":3,"max":8}}"""),
            ("""{"fn":"members","title":"Room (3/8 members) - connecting"}""", """{"ok":true,"result":null}"""),
            ("""{"fn":"nothing"}""", """{"ok":false,"error":"Unknown self-test function."}"""));
        // Only the first and last entries of the code list are checked, so codes in between can
        // change without failing this test.
        var codes = Assert.Single(Run("--selftest", """{"fn":"codes"}"""));
        Assert.StartsWith("""{"ok":true,"result":["name-collision",""", codes);
        Assert.EndsWith(""","adapter-rejected","unknown"]}""", codes);
    }
}
