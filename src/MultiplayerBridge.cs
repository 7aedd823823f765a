/*
 * Drives an emulator's multiplayer interface from outside its process, over a line-based JSON
 * protocol on standard input and output. Main reads one command per line. "init" checks the target
 * process and window, then Connect works through menus, tabs and dialogs with UI Automation and
 * posted window messages until a room window appears. "status" and "start" then read or act on
 * that room, using the static session state that Init set. Every reply goes through Emit, which
 * stamps the request id, so progress lines marked incomplete come before the final reply.
 * Recognised error dialogs are dismissed and turned into codes from ErrorCodes, and "--selftest"
 * runs the pure classifiers without touching any window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;

internal class MultiplayerBridge {
    /// <summary>
    /// Protocol is reported in hello and connecting replies. StringLimit caps each player field
    /// through Clip, and PlayerLimit caps how many players BuildPlayers returns.
    /// </summary>
    const int Protocol = 2, StringLimit = 80, PlayerLimit = 16;
    /// <summary>
    /// One serializer both parses requests and writes replies. Requests arrive as
    /// Dictionary&lt;string,object&gt;, with nested objects as dictionaries and arrays as
    /// enumerables, which the Str, Bool and Strings helpers rely on.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Matches the native POINT layout so ScreenToClient can convert the coordinates in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Point { public int X, Y; }
    /// <summary>
    /// Callback shape for the window enumerations below; returning true lets the enumeration
    /// continue over every window.
    /// </summary>
    delegate bool EnumProc(IntPtr hwnd, IntPtr lparam);
    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    static extern bool EnumWindows(EnumProc proc, IntPtr param);
    [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
    static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr param);
    [DllImport("user32.dll", EntryPoint = "GetParent")]
    static extern IntPtr GetParent(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet=CharSet.Unicode)]
    static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet=CharSet.Unicode)]
    static extern int GetClassName(IntPtr hwnd, StringBuilder text, int count);
    [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
    static extern bool ScreenToClient(IntPtr hwnd, ref Point point);
    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wparam, IntPtr lparam);
    /// <summary>
    /// Main replaces this with a UTF-8 writer without a byte-order mark; every reply and self-test
    /// result is written here.
    /// </summary>
    static TextWriter Output = Console.Out;
    /// <summary>
    /// Stays 0 until Init passes validation. Main rejects status and start while it is 0, and
    /// window searches return nothing.
    /// </summary>
    static int Pid;
    /// <summary>
    /// Validated main window of the target process; children of its parent are searched as well as
    /// top-level windows.
    /// </summary>
    static IntPtr MainWindow = IntPtr.Zero;
    /// <summary>
    /// Set by Init. SystemName "3ds" selects the room-title path, and any other accepted system
    /// uses the NetPlay dialogs. Game and GameId are only used to pick the host's game.
    /// </summary>
    static string SystemName, Role, Game, GameId;
    /// <summary>
    /// True once a room has been confirmed. ReadStatus uses it to tell a session that was lost (an
    /// error) from one not yet joined (still connecting).
    /// </summary>
    static bool Connected;
    /// <summary>
    /// When true, the host buffer follows the measured pings; when false, it is held at
    /// MinimumBuffer.
    /// </summary>
    static bool AutoBuffer = true;
    /// <summary>
    /// Lower bound for automatic tuning and the fixed value in manual mode; Init clamps it to 0–60.
    /// </summary>
    static int MinimumBuffer = 5;
    /// <summary>
    /// Time of the last buffer change. TuneBuffer waits 5 seconds between changes, and MinValue
    /// lets the first change happen at once.
    /// </summary>
    static DateTime BufferAdjusted = DateTime.MinValue;
    /// <summary>
    /// Copied into every reply so the caller can pair replies with requests. It is reset to 0
    /// before each input line.
    /// </summary>
    static int RequestId;
    /// <summary>
    /// Non-error notice from a dialog, held until the next status reply or Start picks it up;
    /// AttachNotice clears it after one use.
    /// </summary>
    static string PendingNotice;
    /// <summary>
    /// Cached by Build; an empty string records that hashing failed, so it is not tried again.
    /// </summary>
    static string BuildHash;
    /// <summary>
    /// Closed set of codes an error reply may carry. EmitError replaces any other code through
    /// Classify, whose fallback is the last entry, "unknown". The "codes" self-test returns this
    /// list.
    /// </summary>
    static readonly string[] ErrorCodes = new [] { "name-collision","identity-collision","version-mismatch","room-full","wrong-password","kicked","banned","host-unreachable","connection-lost","traversal-failed","game-missing","game-running","port-in-use","index-region","window-timeout","adapter-missing","adapter-stopped","adapter-timeout","status-unreadable","ui-unavailable","not-confirmed","room-server-closed","room-server-missing","wrong-emulator","emulator-closed","adapter-rejected","unknown" };
    /// <summary>
    /// Only windows whose title equals one of these exactly are looked at as known dialogs.
    /// </summary>
    static readonly string[] ModalTitles = { "Error", "Warning", "Information", "Question", "Traversal Error", "NKit Warning" };
    /// <summary>
    /// On the "3ds" system a dialog counts only when one of its texts starts with one of these
    /// messages.
    /// </summary>
    static readonly string[] AzaharErrors = { "Connection to room lost.", "Unable to connect to the host.", "Unable to connect to the room because it is already full.", "Username is already in use or not valid.", "MAC address is already in use.", "Your Console ID conflicted with someone else's in the room.", "Version mismatch!", "Incorrect password.", "You have been kicked by the room host.", "The host of the room has banned you." };
    /// <summary>
    /// Canonical order of a player row. BuildPlayers stores cells by these positions and reads 0–4
    /// as name, status, ping, mapping and revision.
    /// </summary>
    static readonly string[] PlayerColumns = { "Player", "Game Status", "Ping", "Mapping", "Revision" };

    /// <summary>
    /// A null dictionary, a missing key or a null value all read as "", so callers parse an empty
    /// string instead of checking for null.
    /// </summary>
    static string Str(Dictionary<string,object> value, string key) { return value == null || !value.ContainsKey(key) || value[key] == null ? "" : Convert.ToString(value[key]); }
    /// <summary>
    /// Only a real JSON boolean true counts; the string "true" and a missing key both read false.
    /// </summary>
    static bool Bool(Dictionary<string,object> value, string key) { return value != null && value.ContainsKey(key) && value[key] is bool && (bool)value[key]; }
    /// <summary>
    /// Reads a JSON array as strings. A missing key or a non-array gives an empty list, and strings
    /// are excluded because a string is itself enumerable.
    /// </summary>
    static List<string> Strings(Dictionary<string,object> value, string key) {
        var items = new List<string>(); object raw;
        if (value != null && value.TryGetValue(key, out raw) && raw is IEnumerable && !(raw is string)) foreach (var item in (IEnumerable)raw) items.Add(Convert.ToString(item));
        return items;
    }
    /// <summary>
    /// Null becomes "", and text longer than 80 characters is cut to its first 80.
    /// </summary>
    static string Clip(string value) { value = value ?? ""; return value.Length > StringLimit ? value.Substring(0, StringLimit) : value; }
    /// <summary>
    /// Membership test against ErrorCodes; null is never a code.
    /// </summary>
    static bool IsCode(string code) { return code != null && Array.IndexOf(ErrorCodes, code) >= 0; }
    /// <summary>
    /// Builds a reply from alternating key and value arguments. Pairs whose value is null are
    /// dropped, so optional fields such as "members" disappear instead of being serialized as null,
    /// and an unpaired last key is ignored. Example: Reply("a", 1, "b", null) gives {"a":1}.
    /// </summary>
    static Dictionary<string,object> Reply(params object[] pairs) {
        var result = new Dictionary<string,object>();
        for (int i = 0; i + 1 < pairs.Length; i += 2) if (pairs[i + 1] != null) result[(string)pairs[i]] = pairs[i + 1];
        return result;
    }
    /// <summary>
    /// A notice is sent as an object holding only its code, e.g. {"code":"game-mismatch"}.
    /// </summary>
    static Dictionary<string,object> Notice(string code) { return new Dictionary<string,object> { { "code", code } }; }
    /// <summary>
    /// Overwrites any requestId or complete keys already in the reply, then flushes so the reading
    /// process sees each line at once. Progress lines pass complete=false; final replies use the
    /// default true.
    /// </summary>
    static void Emit(Dictionary<string,object> reply, bool complete = true) {
        reply["requestId"] = RequestId; reply["complete"] = complete;
        Output.WriteLine(Json.Serialize(reply)); Output.Flush();
    }
    /// <summary>
    /// A blank message gets a generic text. A valid code is kept; a null or unknown one is derived
    /// from the message, so plain exceptions still get a best-effort code.
    /// </summary>
    static void EmitError(string code, string message) {
        if (string.IsNullOrWhiteSpace(message)) message = "The emulator could not confirm this multiplayer action.";
        Emit(Reply("phase", "error", "code", IsCode(code) ? code : Classify(message), "message", message));
    }
    /// <summary>
    /// Intermediate steps during Connect share the request's id and are marked incomplete.
    /// </summary>
    static void Progress(string step) { Emit(Reply("phase", "connecting", "step", step), false); }
    /// <summary>
    /// Moves the pending notice into the reply and clears it, so each notice is reported once.
    /// </summary>
    static void AttachNotice(Dictionary<string,object> reply) {
        if (PendingNotice != null) { reply["notice"] = Notice(PendingNotice); PendingNotice = null; }
    }
    /// <summary>
    /// Identifies this executable by the first 12 lowercase hex characters of the SHA-256 of its
    /// own file.
    /// </summary>
    static string Build() {
        if (BuildHash == null) {
            try { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location)) BuildHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Substring(0, 12).ToLowerInvariant(); }
            catch { BuildHash = ""; }
        }
        return BuildHash;
    }

    /// <summary>
    /// Ordinal, case-sensitive test for any of the fragments; with no fragments it returns false.
    /// </summary>
    static bool Has(string text, params string[] parts) { foreach (var p in parts) if (text.IndexOf(p, StringComparison.Ordinal) >= 0) return true; return false; }
    /// <summary>
    /// Maps emulator text to a code with ordered fragment checks, and the first match wins. "You
    /// have been kicked by the room host." stops at "kicked" before any later rule, and text
    /// containing both "traversal" and "timed out" gives "traversal-failed" because that check
    /// comes first. Null or unmatched text gives "unknown".
    /// </summary>
    public static string Classify(string message) {
        string text = message ?? "";
        if (Has(text, "Username is already in use")) return "name-collision";
        if (Has(text, "MAC address is already in use","Console ID conflicted")) return "identity-collision";
        if (Has(text, "Version mismatch","NetPlay versions are incompatible")) return "version-mismatch";
        if (Has(text, "already full","The server is full")) return "room-full";
        if (Has(text, "Incorrect password")) return "wrong-password";
        if (Has(text, "kicked")) return "kicked";
        if (Has(text, "banned")) return "banned";
        if (Has(text, "Unable to connect to the host")) return "host-unreachable";
        if (Has(text, "Connection to room lost","NetPlay room closed","no longer confirmed","Lost connection to NetPlay server")) return "connection-lost";
        // The only case-insensitive rule, so "Traversal" and "traversal" both match.
        if (text.IndexOf("traversal", StringComparison.OrdinalIgnoreCase) >= 0) return "traversal-failed";
        if (Has(text, "game was not found","doesn't exist in game list")) return "game-missing";
        if (Has(text, "game is currently running","still running")) return "game-running";
        if (Has(text, "Failed to listen on port","Unable to create the room","did not become ready")) return "port-in-use";
        if (Has(text, "provide a region")) return "index-region";
        if (Has(text, "adapter is missing")) return "adapter-missing";
        if (Has(text, "adapter stopped")) return "adapter-stopped";
        if (Has(text, "timed out")) return "adapter-timeout";
        if (Has(text, "status could not be read")) return "status-unreadable";
        if (Has(text, "menu unavailable","action unavailable","setup unavailable","tab unavailable","dialog unavailable","Connect unavailable","no visible bounds","window unavailable","coordinates unavailable","does not expose this multiplayer control","Start is not available")) return "ui-unavailable";
        if (Has(text, "not confirmed", "did not confirm")) return "not-confirmed";
        if (Has(text, "room server closed")) return "room-server-closed";
        if (Has(text, "does not include the room server")) return "room-server-missing";
        if (Has(text, "Azahar is required","Select Azahar")) return "wrong-emulator";
        if (Has(text, "Emulator closed")) return "emulator-closed";
        if (Has(text, "process mismatch","window mismatch","Invalid session")) return "adapter-rejected";
        return "unknown";
    }
    /// <summary>
    /// First text containing any of the fragments, or null when none does.
    /// </summary>
    static string FindText(IList<string> texts, params string[] parts) { return texts.FirstOrDefault(text => Has(text, parts)); }
    /// <summary>
    /// Error actions always close their dialog with the OK button.
    /// </summary>
    static ModalAction ModalError(string code, string message) { return new ModalAction { Code = code, Message = message, Button = "OK" }; }
    /// <summary>
    /// Decides how to handle a dialog. Null means leave it alone. An action with Code is an error,
    /// and one with only Notice or Accept is handled without failing. On "3ds", a text starting
    /// with a known message is passed to Classify. Other systems map fixed fragments straight to
    /// codes, checked in the order written.
    /// </summary>
    public static ModalAction ClassifyModal(string system, string title, IList<string> texts) {
        title = title ?? ""; texts = texts ?? new string[0]; string match;
        if (Array.IndexOf(ModalTitles, title) < 0) return null;
        if (system == "3ds") {
            foreach (var text in texts) foreach (var error in AzaharErrors) if (text.StartsWith(error, StringComparison.Ordinal)) return ModalError(Classify(text), text);
            return null;
        }
        // This warning carries no code. Press ticks the checkbox whose label starts with the
        // Accept text and then presses OK, so the request goes on.
        if (title == "NKit Warning") return new ModalAction { Button = "OK", Accept = "I am aware of the risks" };
        if ((match = FindText(texts, "NetPlay versions are incompatible")) != null) return ModalError("version-mismatch", match);
        if ((match = FindText(texts, "The server is full")) != null) return ModalError("room-full", match);
        if ((match = FindText(texts, "The game is currently running","still running")) != null) return ModalError("game-running", match);
        if ((match = FindText(texts, "Failed to listen on port")) != null) return ModalError("port-in-use", match);
        if ((match = FindText(texts, "You must provide a region for your session")) != null) return ModalError("index-region", match);
        if ((match = FindText(texts, "doesn't exist in game list")) != null) return ModalError("game-missing", match);
        match = texts.FirstOrDefault(text => text.IndexOf("traversal", StringComparison.OrdinalIgnoreCase) >= 0);
        // A "Traversal Error" title counts even without matching text. The message then falls back
        // to the first text, and then to the title.
        if (title == "Traversal Error" || match != null) return ModalError("traversal-failed", match ?? texts.FirstOrDefault() ?? title);
        if ((match = FindText(texts, "Failed to connect to server", "Could not communicate with host", "Couldn't look up central server")) != null) return ModalError("host-unreachable", match);
        // Answers "No" and reports a notice instead of failing, leaving the choice to the caller.
        if ((match = FindText(texts, "Not all players have the game")) != null) return new ModalAction { Button = "No", Notice = "game-mismatch", Message = match };
        return null;
    }

    /// <summary>
    /// Trimmed element name; an element that vanished or cannot be read gives "".
    /// </summary>
    static string RawName(AutomationElement e) { try { return (e.Current.Name ?? "").Trim(); } catch { return ""; } }
    /// <summary>
    /// Removes access-key ampersands and ellipses, so a label like "&amp;Start NetPlay..." compares
    /// equal to "Start NetPlay".
    /// </summary>
    static string Name(AutomationElement e) { return RawName(e).Replace("&", "").Replace("…", "").Replace("...", "").Trim(); }
    /// <summary>
    /// A window without a title is never a dialog. Otherwise the class must contain "QWindowIcon"
    /// or equal the standard dialog class "#32770".
    /// </summary>
    static bool IsDialogWindow(IntPtr hwnd) {
        var title = new StringBuilder(512); GetWindowText(hwnd, title, title.Capacity); if (title.Length == 0) return false;
        var cls = new StringBuilder(256); GetClassName(hwnd, cls, cls.Capacity);
        return cls.ToString().Contains("QWindowIcon") || cls.ToString() == "#32770";
    }
    /// <summary>
    /// Collects windows owned by Pid, covering children of MainWindow's parent when it has one and
    /// all top-level windows. Hidden windows are included only on request, and duplicates are
    /// skipped because a window can be reached by both enumerations.
    /// </summary>
    static List<IntPtr> NativeWindows(bool includeHidden = false) {
        var windows = new List<IntPtr>(); if (Pid == 0) return windows;
        var collect = new EnumProc((hwnd, c) => {
            uint owner; GetWindowThreadProcessId(hwnd, out owner);
            if (owner == Pid && (includeHidden || IsWindowVisible(hwnd)) && !windows.Contains(hwnd)) windows.Add(hwnd);
            return true;
        });
        var parent = GetParent(MainWindow);
        if (parent != IntPtr.Zero) EnumChildWindows(parent, collect, IntPtr.Zero);
        // Keeps the delegate alive until both native enumerations have finished calling it.
        EnumWindows(collect, IntPtr.Zero); GC.KeepAlive(collect);
        return windows;
    }
    /// <summary>
    /// True when the main window exists but is not visible. Status reads then include hidden
    /// windows so a hidden session is not taken as closed.
    /// </summary>
    static bool LauncherHidden() { return MainWindow != IntPtr.Zero && !IsWindowVisible(MainWindow); }
    static string WindowTitle(IntPtr hwnd) { var title = new StringBuilder(512); GetWindowText(hwnd, title, title.Capacity); return title.ToString(); }
    /// <summary>
    /// Builds the search roots in priority order: the main window first, then titled dialog-class
    /// children of its parent, then every top-level window of the process, hidden or not. Windows
    /// whose automation element cannot be created are skipped.
    /// </summary>
    static List<AutomationElement> Roots() {
        var roots = new List<AutomationElement>();
        if (MainWindow != IntPtr.Zero) try { roots.Add(AutomationElement.FromHandle(MainWindow)); } catch { }
        var parent = GetParent(MainWindow);
        if (parent != IntPtr.Zero) EnumChildWindows(parent, new EnumProc((hwnd, c) => {
            uint owner; GetWindowThreadProcessId(hwnd, out owner);
            if (owner == Pid && hwnd != MainWindow && IsDialogWindow(hwnd)) try { roots.Add(AutomationElement.FromHandle(hwnd)); } catch { }
            return true;
        }), IntPtr.Zero);
        EnumWindows(new EnumProc((hwnd, c) => {
            uint owner; GetWindowThreadProcessId(hwnd, out owner);
            if (owner == Pid && hwnd != MainWindow) try { roots.Add(AutomationElement.FromHandle(hwnd)); } catch { }
            return true;
        }), IntPtr.Zero);
        return roots;
    }
    /// <summary>
    /// Returns the root plus all descendants from the same process. ToArray runs inside the try, so
    /// failures during the walk are caught here and yield an empty set.
    /// </summary>
    static IEnumerable<AutomationElement> Elements(AutomationElement root) {
        if (root == null) return new AutomationElement[0];
        try { return new[] { root }.Concat(root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ProcessIdProperty, Pid)).Cast<AutomationElement>()).ToArray(); }
        catch { return new AutomationElement[0]; }
    }
    /// <summary>
    /// Searches one given root, or every root from Roots in order. A predicate that throws counts
    /// as no match, so an element vanishing mid-search does not end it.
    /// </summary>
    static AutomationElement Find(Func<AutomationElement, bool> match, AutomationElement root = null) {
        return (root == null ? Roots().SelectMany(Elements) : Elements(root)).FirstOrDefault(e => { try { return match(e); } catch { return false; } });
    }
    /// <summary>
    /// An element that disappeared matches no type.
    /// </summary>
    static bool Type(AutomationElement e, ControlType type) { try { return e.Current.ControlType == type; } catch (ElementNotAvailableException) { return false; } }
    /// <summary>
    /// Needs an exact cleaned name, the type and the enabled state. Disabled controls count as
    /// absent, so waiting on Named also waits for a control to become enabled.
    /// </summary>
    static AutomationElement Named(string name, ControlType type, AutomationElement root = null) {
        return Find(e => Name(e) == name && Type(e, type) && e.Current.IsEnabled, root);
    }
    /// <summary>
    /// Raises emulator-closed when the process is gone; GetProcessById throws ArgumentException for
    /// an id with no running process.
    /// </summary>
    static void EnsureAlive() {
        bool closed;
        try { using (Process p = Process.GetProcessById(Pid)) closed = p.HasExited; }
        catch (ArgumentException) { closed = true; }
        catch (InvalidOperationException) { closed = true; }
        // If Windows cannot report the target's state, fail open here and let
        // the normal window and owner checks decide whether the session is safe.
        catch (System.ComponentModel.Win32Exception) { closed = false; }
        if (closed) throw new BridgeException("emulator-closed", "Emulator closed.");
    }
    /// <summary>
    /// Only error dialogs stop the caller here; notices and acceptances were already handled inside
    /// TakeKnownModal.
    /// </summary>
    static void CheckModal() { var modal = TakeKnownModal(); if (modal != null && modal.Code != null) throw new BridgeException(modal.Code, modal.Message); }
    /// <summary>
    /// Polls read every 200 ms until it returns non-null. Each round first checks for error
    /// dialogs, so an emulator error fails at once with its own code, and transient automation
    /// exceptions count as "not yet". A closed process also ends the wait early. On timeout the
    /// given code is used, or else one derived from the message.
    /// </summary>
    static T Wait<T>(Func<T> read, string message, int seconds = 25, string code = null) where T : class {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true) {
            CheckModal(); T value = null;
            try { value = read(); } catch (ElementNotAvailableException) { } catch (COMException) { }
            if (value != null) return value;
            EnsureAlive(); if (DateTime.UtcNow >= deadline) break; Thread.Sleep(200);
        }
        throw new BridgeException(code ?? Classify(message), message);
    }
    /// <summary>
    /// Chooses the action by control type and supported pattern, in priority order: menu items are
    /// clicked, tab and list items selected, then invoke, expand or select. With none of these it
    /// raises ui-unavailable.
    /// </summary>
    static void Invoke(AutomationElement e) {
        object pattern;
        if (e.Current.ControlType == ControlType.MenuItem) ClickMenu(e);
        else if ((e.Current.ControlType == ControlType.TabItem || e.Current.ControlType == ControlType.ListItem) && e.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) ((SelectionItemPattern)pattern).Select();
        else if (e.TryGetCurrentPattern(InvokePattern.Pattern, out pattern)) ((InvokePattern)pattern).Invoke();
        else if (e.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out pattern)) ((ExpandCollapsePattern)pattern).Expand();
        else if (e.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) ((SelectionItemPattern)pattern).Select();
        else throw new BridgeException("ui-unavailable", "This emulator does not expose this multiplayer control. Use the integrated session panel.");
    }
    static void ClickMenu(AutomationElement e) {
        // Menus do not reliably open through their UI Automation patterns.
        // A real mouse message, posted to the owning native window, opens the
        // menu and leaves the chosen action visible for automation and the user.
        var r = e.Current.BoundingRectangle;
        // A menu with no area cannot be clicked.
        if (r.IsEmpty || r.Width < 1 || r.Height < 1) throw new BridgeException("ui-unavailable", "Multiplayer menu has no visible bounds.");
        // Walks up to the nearest ancestor that has a native handle, because window messages need
        // a real window.
        var walker = TreeWalker.RawViewWalker; AutomationElement owner = e;
        while (owner != null && owner.Current.NativeWindowHandle == 0) owner = walker.GetParent(owner);
        if (owner == null) throw new BridgeException("ui-unavailable", "Multiplayer menu window unavailable.");
        IntPtr hwnd = new IntPtr(owner.Current.NativeWindowHandle);
        uint actual; GetWindowThreadProcessId(hwnd, out actual);
        // Refuses to post input to a window of another process if the automation tree crosses
        // process bounds.
        if (actual != Pid) throw new BridgeException("adapter-rejected", "Multiplayer menu belongs to a different process.");
        // Centre of the element in screen coordinates; Left 100 and Width 40 give X = 120.
        Point p = new Point { X = (int)(r.Left + r.Width / 2), Y = (int)(r.Top + r.Height / 2) };
        // Client coordinates must fit the 16-bit halves of lParam, so negative or larger values,
        // or a failed conversion, stop the click.
        if (!ScreenToClient(hwnd, ref p) || p.X < 0 || p.Y < 0 || p.X > 32767 || p.Y > 32767)
            throw new BridgeException("ui-unavailable", "Multiplayer menu coordinates unavailable.");
        // Y goes in the high word and X in the low word; the point (10, 20) gives 0x0014000A. The
        // button-down wParam of 1 marks the left button as held.
        IntPtr lparam = new IntPtr((p.Y << 16) | (p.X & 0xffff));
        PostMessage(hwnd, 0x0200, IntPtr.Zero, lparam); // WM_MOUSEMOVE
        PostMessage(hwnd, 0x0201, new IntPtr(1), lparam); // WM_LBUTTONDOWN
        PostMessage(hwnd, 0x0202, IntPtr.Zero, lparam); // WM_LBUTTONUP
    }
    /// <summary>
    /// Exact title match among the process's windows; hidden ones count only when asked for.
    /// </summary>
    static AutomationElement Dialog(string title, bool includeHidden = false) {
        var hwnd = NativeWindows(includeHidden).FirstOrDefault(h => WindowTitle(h) == title);
        return hwnd == IntPtr.Zero ? null : AutomationElement.FromHandle(hwnd);
    }
    /// <summary>
    /// Opens the parent menu, then activates the item. Each Wait has its own 25-second limit, so
    /// the whole call can take up to about 50 seconds.
    /// </summary>
    static void Menu(string menu, string action) {
        Invoke(Wait(() => Named(menu, ControlType.MenuItem), "Multiplayer menu unavailable."));
        // Poll for the submenu item until it is available rather than caching
        // the parent invocation; retains the 25-second caller budget.
        var item = Wait(() => Named(action, ControlType.MenuItem), "Multiplayer action unavailable.");
        object pattern;
        // An item with an invoke pattern is invoked directly; otherwise it is clicked like its
        // parent.
        if (item.TryGetCurrentPattern(InvokePattern.Pattern, out pattern)) ((InvokePattern)pattern).Invoke();
        else ClickMenu(item);
    }
    /// <summary>
    /// Normalizes a title for comparison: lower-case, cut at the first '(', letters and digits
    /// only. "Star Race (ABCD01)" becomes "starrace".
    /// </summary>
    static string Canonical(string name) {
        return new string((name ?? "").ToLowerInvariant().TakeWhile(c => c != '(').Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Scans process windows that have a known dialog title, reads their texts and presses the
    /// button ClassifyModal chooses. The first error found is returned after pressing. Non-error
    /// actions are pressed and the scan goes on, and windows whose texts cannot be read are
    /// skipped.
    /// </summary>
    static ModalAction TakeKnownModal() {
        if (Pid == 0) return null;
        // Modals may be hidden while the launcher hides the emulator, so include hidden windows.
        foreach (var hwnd in NativeWindows(includeHidden: true)) {
            var title = WindowTitle(hwnd);
            if (Array.IndexOf(ModalTitles, title) < 0) continue;
            AutomationElement dialog; string[] texts;
            try {
                dialog = AutomationElement.FromHandle(hwnd);
                texts = Elements(dialog).Where(e => Type(e, ControlType.Text)).Select(RawName).Where(s => s.Length > 0).ToArray();
            } catch { continue; }
            // SystemName selects which rule set ClassifyModal applies.
            var action = ClassifyModal(SystemName, title, texts); if (action == null) continue;
            bool handled = Press(dialog, action);
            // The error is returned even if pressing failed, so it is still reported.
            if (action.Code != null) return action;
            // Keep the non-error notice for the next status report.
            if (handled && action.Notice != null) PendingNotice = action.Notice;
        }
        return null;
    }
    /// <summary>
    /// Returns true only when the button was invoked. Without Accept the deadline is already past,
    /// so the button is looked for once. Any exception gives false.
    /// </summary>
    static bool Press(AutomationElement dialog, ModalAction action) {
        try {
            if (action.Accept != null) {
                var box = Find(e => Type(e, ControlType.CheckBox) && RawName(e).StartsWith(action.Accept, StringComparison.Ordinal), dialog);
                // A missing checkbox, or one without a toggle pattern, stops before any button is
                // pressed.
                if (box == null || !box.TryGetCurrentPattern(TogglePattern.Pattern, out object pattern)) return false;
                // Toggles only when not already on, so a second pass does not untick it.
                var toggle = (TogglePattern)pattern; if (toggle.Current.ToggleState != ToggleState.On) toggle.Toggle();
            }
            // After ticking the acceptance box, the button may stay disabled
            // briefly. Wait up to 1.5 seconds until it is actionable.
            var deadline = DateTime.UtcNow.AddMilliseconds(action.Accept != null ? 1500 : 0);
            while (true) {
                var button = Named(action.Button, ControlType.Button, dialog);
                if (button != null) { Invoke(button); return true; }
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(100);
            }
        }
        catch { return false; }
    }
    /// <summary>
    /// True when a name carries a different six-character id in parentheses: "Race (ABCD01)"
    /// against "WXYZ02" is true. Without a six-character id in the request nothing is excluded.
    /// </summary>
    static bool OtherGameId(string name, string id) {
        if (id.Length != 6) return false;
        // The id must be followed by ',' or ')', so both "(ABCD01)" and "(ABCD01, Revision 1)"
        // match.
        var match = Regex.Match(name ?? "", @"\(([A-Z0-9]{6})[,)]");
        return match.Success && match.Groups[1].Value != id;
    }
    /// <summary>
    /// Returns the index of the entry to host, or -1 to keep waiting. An entry containing "(" plus
    /// the id wins first. For ["A (ABCD01)", "A (ABCD01, Revision 1)"] and id "abcd01", both match
    /// and index 0 is chosen. Otherwise, entries naming another id are dropped and the rest
    /// compared by canonical title, where only a unique match counts. A one-entry list is accepted
    /// last, flagged onlyItem.
    /// </summary>
    public static int SelectHostGame(IList<string> names, string gameId, string game, out bool onlyItem) {
        onlyItem = false;
        var id = (gameId ?? "").Trim().ToUpperInvariant();
        if (id.Length == 6) {
            var exact = Enumerable.Range(0, names.Count).Where(i => (names[i] ?? "").IndexOf("(" + id, StringComparison.Ordinal) >= 0).ToList();
            if (exact.Count == 1) return exact[0];
            if (exact.Count > 1) {
                // Several entries can share an ID. Prefer the one that is not
                // marked as a revision.
                var primary = exact.Where(i => names[i].IndexOf("Revision", StringComparison.Ordinal) < 0).ToList();
                return primary.Count > 0 ? primary[0] : exact[0];
            }
        }
        // With no valid id, OtherGameId is false for every name and all rows stay.
        var rows = Enumerable.Range(0, names.Count).Where(i => !OtherGameId(names[i], id)).ToList();
        var wanted = Canonical(game);
        if (wanted.Length > 0) {
            var matches = rows.Where(i => Canonical(names[i]) == wanted).ToList();
            if (matches.Count == 1) return matches[0];
        }
        // The single entry must also not carry another id.
        if (names.Count == 1 && rows.Count == 1) { onlyItem = true; return 0; }
        return -1;
    }
    /// <summary>
    /// True if a ComboBox appears among up to eight ancestors of e before reaching stop; automation
    /// errors count as false.
    /// </summary>
    static bool InsideComboBox(AutomationElement e, AutomationElement stop) {
        try {
            var walker = TreeWalker.RawViewWalker; var parent = walker.GetParent(e);
            for (int i = 0; parent != null && i < 8; i++) {
                if (Type(parent, ControlType.ComboBox)) return true;
                if (Automation.Compare(parent, stop)) return false;
                parent = walker.GetParent(parent);
            }
        } catch { }
        return false;
    }
    /// <summary>
    /// Makes a Wait reader for the host game list. The closure keeps the sole entry's name and
    /// first-seen time across polls, so a list that is still filling is not accepted too early.
    /// </summary>
    static Func<AutomationElement> HostGameReader(AutomationElement setup) {
        string onlyName = null; DateTime onlySince = DateTime.MinValue;
        return () => {
            // Ignore list items that belong to combo boxes.
            var items = Elements(setup).Where(e => Type(e, ControlType.ListItem) && !InsideComboBox(e, setup)).ToList();
            var names = items.Select(Name).ToList(); bool only;
            int index = SelectHostGame(names, GameId, Game, out only);
            if (index < 0) { onlyName = null; return null; }  // keep waiting; never choose a random first result
            // An entry matched by id or by title is returned at once.
            if (!only) return items[index];
            // Accept a sole entry only after it has stayed the same for 1.5 seconds.
            if (onlyName != names[0]) { onlyName = names[0]; onlySince = DateTime.UtcNow; return null; }
            // Example: first seen at time t, it is returned by a poll at t + 1.6 s if unchanged; a
            // different name restarts the timer.
            return DateTime.UtcNow - onlySince >= TimeSpan.FromMilliseconds(1500) ? items[0] : null;
        };
    }
    /// <summary>
    /// Runs the join or host flow for the current request, sending a progress step before each
    /// stage and ending with Status to send the final reply. An existing room skips the flow. Each
    /// wait raises its own code, so a failure at any stage becomes one error reply.
    /// </summary>
    static void Connect() {
        Emit(Reply("phase", "connecting", "protocol", Protocol, "build", Build()), false);
        // Clears leftover dialogs before driving the interface; the result is ignored, so an old
        // error dialog is dismissed here without failing.
        TakeKnownModal();
        if (SystemName == "3ds") {
            // Already in a room: report it without opening the dialog again.
            if (AzaharRoomTitle() != null) { Connected = true; Status(); return; }
            Progress("dialog");
            // Post a key down/up pair (virtual key 135) to open Direct Connect
            // without touching UI Automation.
            if (Dialog("Direct Connect") == null) { PostMessage(MainWindow, 0x0100, new IntPtr(135), new IntPtr(1)); PostMessage(MainWindow, 0x0101, new IntPtr(135), new IntPtr(-1073741823)); }
            var dialog = Wait(() => Dialog("Direct Connect"), "3DS connection dialog unavailable."); Progress("action");
            Invoke(Wait(() => Named("Connect", ControlType.Button, dialog), "3DS Connect unavailable."));
            // Membership is confirmed by the room title on a process window, not by the dialog.
            Progress("membership"); Wait(() => AzaharRoomTitle(), "Connection was not confirmed. Check the host address or the message inside the session."); Connected = true; Status(); return;
        }
        // An open NetPlay window means a session already exists.
        if (Dialog("NetPlay") != null) { Connected = true; Status(); return; }
        // Opens setup through the menu only when it is not already showing.
        if (Dialog("NetPlay Setup") == null) { Progress("menu"); Menu("Tools", "Start NetPlay"); }
        Progress("setup");
        var setup = Wait(() => Dialog("NetPlay Setup"), "NetPlay setup unavailable.");
        Progress("tab");
        // The tab and the final button share one label, "Host" or "Connect", chosen by Role.
        Invoke(Wait(() => Named(Role == "host" ? "Host" : "Connect", ControlType.TabItem, setup), "NetPlay tab unavailable."));
        if (Role == "host") {
            Progress("game");
            // Fails with game-missing after 25 s and never picks another entry.
            Invoke(Wait(HostGameReader(setup), "The selected game was not found in Dolphin. Check its revision in the integrated panel.", 25, "game-missing"));
        }
        Progress("action");
        Invoke(Wait(() => Named(Role == "host" ? "Host" : "Connect", ControlType.Button, setup), "NetPlay action unavailable."));
        Progress("confirm");
        // The room dialog appearing is the confirmation of the connection.
        Wait(() => Dialog("NetPlay"), "NetPlay did not confirm a connection.");
        Connected = true;
        Status();
    }
    /// <summary>
    /// A title ending in " members) - connected" marks an active room.
    /// </summary>
    static string AzaharRoomTitle(bool includeHidden = false) {
        return NativeWindows(includeHidden).Select(WindowTitle)
            .FirstOrDefault(title => title.EndsWith(" members) - connected", StringComparison.Ordinal));
    }
    /// <summary>
    /// Reads member counts from a title such as "Room (3/8 members) - connected", giving count 3
    /// and max 8. Null when the pattern is absent or a number does not fit an int, and Reply then
    /// drops the field.
    /// </summary>
    public static Dictionary<string,object> ParseMembers(string title) {
        var match = Regex.Match(title ?? "", @"\((\d+)/(\d+) members\) - connected$");
        if (!match.Success) return null;
        int count, max;
        if (!int.TryParse(match.Groups[1].Value, out count) || !int.TryParse(match.Groups[2].Value, out max)) return null;
        return new Dictionary<string,object> { { "count", count }, { "max", max } };
    }
    /// <summary>
    /// Eight hex digits give the room-code kind. Digits and dots with a port, or a bracketed
    /// address with a port, give "direct", and anything else gives "".
    /// </summary>
    public static string AddressKind(string address) {
        address = address ?? "";
        if (Regex.IsMatch(address, @"^[0-9A-Fa-f]{8}$")) return "dolphin-code";
        if (Regex.IsMatch(address, @"^[\d.]+:\d+$") || Regex.IsMatch(address, @"^\[[0-9A-Fa-f:.]+\]:\d+$")) return "direct";
        return "";
    }
    /// <summary>
    /// True when the room's chat text contains the disconnect line. A missing chat control or one
    /// without a text pattern gives false, and at most 65536 characters are read.
    /// </summary>
    static bool DolphinLostConnection(AutomationElement room) {
        var chat = Named("Chat", ControlType.Text, room);
        object pattern;
        if (chat == null || !chat.TryGetCurrentPattern(TextPattern.Pattern, out pattern)) return false;
        var range = ((TextPattern)pattern).DocumentRange;
        // The room dialog can stay open after the link closes; look for the
        // disconnect message in the chat log.
        return range.GetText(65536).Contains("Lost connection to NetPlay server");
    }
    /// <summary>
    /// Retries ReadStatus for automation failures only, three attempts in all and 100 ms apart.
    /// Other exceptions, BridgeException included, pass straight through, and a third failure
    /// becomes status-unreadable.
    /// </summary>
    static void Status() {
        for (int attempt = 0; ; attempt++) {
            try { ReadStatus(); return; }
            catch (Exception error) {
                if (!(error is ElementNotAvailableException || error is COMException || error is InvalidOperationException)) throw;
                if (attempt >= 2) throw new BridgeException("status-unreadable", "The emulator connection status could not be read. Try connecting again.");
                Thread.Sleep(100); // Redraw, not disconnection, can report a transient invalid native node.
            }
        }
    }
    /// <summary>
    /// Retries only once a session was confirmed, so a missing window while still connecting is
    /// reported at once.
    /// </summary>
    static T ReadConfirmed<T>(Func<T> read) where T : class {
        T value = read();
        // UI Automation can expose a transient invalid fragment while windows
        // redraw. Confirm absent state only after one quiet retry.
        if (value == null && Connected) { Thread.Sleep(400); value = read(); }
        return value;
    }
    /// <summary>
    /// Produces one status reply, and the order matters. The process is checked first. Then
    /// dialogs, where an error dialog ends the session. Then the room: losing a confirmed room is
    /// an error, never having had one is "connecting".
    /// </summary>
    static void ReadStatus() {
        EnsureAlive();
        var modal = TakeKnownModal();
        if (modal != null) { Connected = false; EmitError(modal.Code, modal.Message); return; }
        if (SystemName == "3ds") {
            // Include hidden windows while the launcher hides the emulator.
            var roomTitle = ReadConfirmed(() => AzaharRoomTitle(LauncherHidden()));
            if (roomTitle == null && Connected) { Connected = false; EmitError("connection-lost", "Connection to the room is no longer confirmed. Reconnect to continue."); return; }
            Connected = roomTitle != null;
            // details holds the room title, and members comes from parsing it.
            var report = Reply("phase", Connected ? "connected" : "connecting", "details", roomTitle != null ? new[] { roomTitle } : new string[0], "members", ParseMembers(roomTitle));
            AttachNotice(report); Emit(report);
            return;
        }
        // Keep emitting while Dolphin's native NetPlay dialog is hidden; only
        // losing a confirmed session means the dialog genuinely closed.
        var room = ReadConfirmed(() => Dialog("NetPlay", LauncherHidden()));
        if (room == null && Connected) { Connected = false; EmitError("connection-lost", "The NetPlay room closed. Reconnect to continue."); return; }
        if (room == null) { Emit(Reply("phase", "connecting", "message", "")); return; }
        if (DolphinLostConnection(room)) { Connected = false; EmitError("connection-lost", "Connection to room lost. Reconnect to continue."); return; }
        // The player table is the group named "Players". If it is missing, ReadPlayers gets null
        // and returns no players.
        var group = Find(e => Type(e, ControlType.Group) && Name(e) == "Players", room);
        string[] details; var players = ReadPlayers(group, out details);

        string address = HostAddress(room);
        // Play is detected by a Stop button on the main window.
        bool playing = Named("Stop", ControlType.Button, AutomationElement.FromHandle(MainWindow)) != null;
        // Start counts only for hosts and only when enabled, because Named skips disabled
        // controls.
        bool startEnabled = Role == "host" && Named("Start", ControlType.Button, room) != null;
        var reply = Reply("phase", playing ? "playing" : "connected", "canStart", CanStart(Role, startEnabled, players, playing), "players", players, "details", details, "address", address, "addressKind", AddressKind(address));
        // The buffer field appears only for hosts whose spinner could be read.
        var buffer = TuneBuffer(room, players, playing); if (buffer != null) reply["buffer"] = buffer;
        AttachNotice(reply); Emit(reply);
    }

    /// <summary>
    /// Recommends a buffer from the largest ping: ceil(ping / 15) + 2, clamped to 2–60. Pings "45
    /// ms" and "120" give 120, and 8 + 2 = 10. Text that is not a plain number, optionally followed
    /// by "ms", is ignored, as are values above 2000. With no usable ping the result is 2.
    /// </summary>
    static int RecommendedBuffer(IEnumerable<string> pings) {
        int longest = 0;
        foreach (var ping in pings) {
            var text = Regex.Match(ping ?? "", @"^\s*(\d+)\s*(?:ms)?\s*$", RegexOptions.IgnoreCase);
            int value; if (text.Success && int.TryParse(text.Groups[1].Value, out value) && value <= 2000) longest = Math.Max(longest, value);
        }
        return Math.Min(60, Math.Max(2, (int)Math.Ceiling(longest / 15.0) + 2));
    }
    /// <summary>
    /// For hosts, reads the room's first enabled spinner and moves it toward a target, reporting
    /// size, recommendation and mode. The automatic target is the recommendation, never below
    /// MinimumBuffer, and manual mode uses MinimumBuffer. With MinimumBuffer 5, recommended 10,
    /// playing and current 12, the target stays 12. Automation errors return null, so the field is
    /// left out.
    /// </summary>
    static object TuneBuffer(AutomationElement room, List<Dictionary<string,object>> players, bool playing) {
        if (Role != "host") return null;
        try {
            var spin = Find(e => Type(e, ControlType.Spinner) && e.Current.IsEnabled, room);
            if (spin == null || !spin.TryGetCurrentPattern(RangeValuePattern.Pattern, out object pattern)) return null;
            var range = (RangeValuePattern)pattern; var current = (int)range.Current.Value;
            int recommended = Math.Max(MinimumBuffer, RecommendedBuffer(players.Select(p => Str(p, "ping"))));
            int target = AutoBuffer ? recommended : MinimumBuffer;
            // While playing, automatic tuning never lowers the current buffer.
            if (playing && AutoBuffer) target = Math.Max(current, target);
            target = Math.Max((int)range.Current.Minimum, Math.Min((int)range.Current.Maximum, target));
            // Changes are rate-limited to one per 5 seconds, and the value is read back so the
            // reply shows what the control accepted.
            if (current != target && DateTime.UtcNow - BufferAdjusted > TimeSpan.FromSeconds(5)) { range.SetValue(target); BufferAdjusted = DateTime.UtcNow; current = (int)range.Current.Value; }
            return Reply("size", current, "recommended", recommended, "automatic", AutoBuffer);
        } catch (ElementNotAvailableException) { return null; } catch (InvalidOperationException) { return null; } catch (COMException) { return null; }
    }

    /// <summary>
    /// Returns "" without a Copy button or its bounds. Candidates are texts whose top is within 18
    /// px of the button and whose right edge is at most 4 px past its left. The last one in tree
    /// order that looks like an address wins: 6–60 letters, digits, dots, colons, brackets or
    /// hyphens.
    /// </summary>
    static string HostAddress(AutomationElement room) {
        // The room code is static text on the row of the Copy button, to its left.
        var copy = Named("Copy", ControlType.Button, room);
        if (copy == null) return ""; var bounds = copy.Current.BoundingRectangle; if (bounds.IsEmpty) return "";
        return Elements(room).Where(e => { if (!Type(e, ControlType.Text)) return false; var b = e.Current.BoundingRectangle; return !b.IsEmpty && Math.Abs(b.Top - bounds.Top) < 18 && b.Right <= bounds.Left + 4; })
            .Select(Name).LastOrDefault(s => Regex.IsMatch(s, @"^[A-Za-z0-9.:\[\]-]{6,60}$")) ?? "";
    }
    /// <summary>
    /// legacy gets the distinct non-empty names of data and text elements, at most 40, sent as
    /// details. Each data cell keeps its grid row and column when exposed, and -1 otherwise.
    /// </summary>
    static List<Dictionary<string,object>> ReadPlayers(AutomationElement group, out string[] legacy) {
        var all = Elements(group).ToArray();
        legacy = all.Where(e => Type(e, ControlType.DataItem) || Type(e, ControlType.Text)).Select(Name)
                    .Where(s => s.Length > 0).Distinct().Take(40).ToArray();
        var headers = all.Where(e => Type(e, ControlType.HeaderItem)).Select(RawName).ToList();
        // Read every data cell with its grid coordinates, then assemble rows.
        var cells = new List<GridCell>();
        foreach (var cell in all) {
            if (!Type(cell, ControlType.DataItem)) continue;
            var grid = new GridCell { Name = RawName(cell), Row = -1, Column = -1 };
            try {
                object pattern;
                if (cell.TryGetCurrentPattern(GridItemPattern.Pattern, out pattern)) {
                    var item = (GridItemPattern)pattern;
                    grid.Row = item.Current.Row; grid.Column = item.Current.Column;
                }
            } catch (ElementNotAvailableException) { } // recycled mid-read: fall back positional
            cells.Add(grid);
        }
        return BuildPlayers(headers, cells);
    }
    /// <summary>
    /// Maps the known status texts. Anything else is "unknown", which also keeps CanStart false.
    /// </summary>
    public static string PlayerStatus(string text) {
        switch ((text ?? "").Trim()) {
            case "OK": return "ok"; case "Wrong hash": return "wrong-hash"; case "Wrong disc number": return "wrong-disc";
            case "Wrong revision": return "wrong-revision"; case "Wrong region": return "wrong-region"; case "Not found": return "not-found";
            default: return "unknown";
        }
    }
    /// <summary>
    /// Turns flat cells into player dictionaries. Headers are used when at least two match
    /// PlayerColumns, and the canonical order is used otherwise. Grid coordinates are used only if
    /// every cell has them; otherwise placement is by index, so with 5 columns cell 7 lands in row
    /// 1, column 2 (Ping). Columns outside PlayerColumns are dropped, empty rows skipped, and rows
    /// come out sorted by row number.
    /// </summary>
    public static List<Dictionary<string,object>> BuildPlayers(IList<string> headers, IList<GridCell> cells) {
        headers = headers ?? new string[0]; cells = cells ?? new GridCell[0];
        var columns = headers.Count(h => Array.IndexOf(PlayerColumns, h) >= 0) >= 2 ? headers.ToList() : PlayerColumns.ToList();
        // Use grid coordinates when every cell reports them; otherwise place
        // cells by their position in the flat list.
        bool grid = cells.Count > 0 && cells.All(c => c.Row >= 0 && c.Column >= 0);
        var rows = new SortedDictionary<int, string[]>();
        for (int i = 0; i < cells.Count; i++) {
            int y = grid ? cells[i].Row : i / columns.Count, x = grid ? cells[i].Column : i % columns.Count;
            if (x >= columns.Count) continue; // off-schema control, not player data
            int column = Array.IndexOf(PlayerColumns, columns[x]); if (column < 0) continue;
            string[] values; if (!rows.TryGetValue(y, out values)) { values = new string[PlayerColumns.Length]; rows[y] = values; }
            values[column] = cells[i].Name ?? "";
        }
        var players = new List<Dictionary<string,object>>();
        foreach (var values in rows.Values) {
            if (values.All(string.IsNullOrEmpty)) continue;
            var raw = Clip(values[1]);
            players.Add(new Dictionary<string,object> { { "name", Clip(values[0]) }, { "status", PlayerStatus(raw) }, { "statusText", raw }, { "ping", Clip(values[2]) }, { "mapping", Clip(values[3]) }, { "revision", Clip(values[4]) } });
            if (players.Count >= PlayerLimit) break;
        }
        return players;
    }
    /// <summary>
    /// Needs host role, an enabled Start, at least one player, every status "ok" and no game
    /// running. p["status"] is read directly because BuildPlayers always sets it.
    /// </summary>
    public static bool CanStart(string role, bool startEnabled, IList<Dictionary<string,object>> players, bool playing) {
        return role == "host" && startEnabled && players != null && players.Count > 0 && players.All(p => Convert.ToString(p["status"]) == "ok") && !playing;
    }
    /// <summary>
    /// Resets the session first, so failed validation leaves Pid 0 and later status or start
    /// commands are refused. Checks in order: positive pid and numeric hwnd, a running process, an
    /// executable path equal to "exe" ignoring case, a window owned by the pid, and an allowed
    /// system and role. Only then is state stored and Connect run.
    /// </summary>
    static void Init(Dictionary<string,object> request) {
        Pid = 0; MainWindow = IntPtr.Zero; Connected = false; PendingNotice = null;
        int pid; long hwnd; if (!int.TryParse(Str(request, "pid"), out pid) || pid <= 0 || !long.TryParse(Str(request, "hwnd"), out hwnd)) throw new BridgeException("adapter-rejected", "Invalid session.");
        Process process; try { process = Process.GetProcessById(pid); } catch (ArgumentException) { throw new BridgeException("emulator-closed", "Emulator closed."); }
        // Any failure to read the executable path is treated as a mismatch, and the process object
        // is disposed either way.
        string actualExe; try { actualExe = process.MainModule.FileName; } catch (Exception) { throw new BridgeException("adapter-rejected", "Emulator process mismatch."); } finally { process.Dispose(); }
        if (!string.Equals(actualExe, Str(request, "exe"), StringComparison.OrdinalIgnoreCase)) throw new BridgeException("adapter-rejected", "Emulator process mismatch.");
        var window = new IntPtr(hwnd); uint owner; GetWindowThreadProcessId(window, out owner);
        if (window == IntPtr.Zero || owner != pid) throw new BridgeException("adapter-rejected", "Emulator window mismatch.");
        string system = Str(request, "system"), role = Str(request, "role"); object rawGame = request.ContainsKey("game") ? request["game"] : null;
        if (!new[] { "3ds", "gamecube", "wii" }.Contains(system) || !new[] { "join", "host" }.Contains(role)) throw new BridgeException("adapter-rejected", "Invalid session.");
        Pid = pid; MainWindow = window; SystemName = system; Role = role;
        // "game" may be an object with a "name" field or a plain string.
        var gameMap = rawGame as Dictionary<string,object>;
        Game = gameMap != null ? Str(gameMap, "name") : Str(request, "game");
        // A missing autoBuffer means on; when present, only a real true keeps it on.
        AutoBuffer = !request.ContainsKey("autoBuffer") || Bool(request, "autoBuffer");
        // The requested size is clamped to 0–60, and a missing or non-numeric value gives 5.
        int requestedBuffer; MinimumBuffer = int.TryParse(Str(request, "bufferSize"), out requestedBuffer) ? Math.Max(0, Math.Min(60, requestedBuffer)) : 5;
        BufferAdjusted = DateTime.MinValue; GameId = Str(request, "gameId").Trim();
        Connect();
    }
    /// <summary>
    /// Presses Start in the room, then watches for up to 3 s. A game-mismatch notice gets a
    /// "connected" reply carrying that notice. A Stop button on the main window, or the timeout,
    /// gets "starting". Error dialogs throw through CheckModal.
    /// </summary>
    static void Start() {
        EnsureAlive(); CheckModal();
        var room = Dialog("NetPlay", LauncherHidden()); if (room == null) throw new BridgeException("ui-unavailable", "Start is not available.");
        Invoke(Wait(() => Named("Start", ControlType.Button, room), "Start is not available.", 10));
        // Drops older notices so only one raised by this Start is seen.
        PendingNotice = null;
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (DateTime.UtcNow < deadline) {
            Thread.Sleep(150); CheckModal();
            if (PendingNotice == "game-mismatch") {
                PendingNotice = null;
                Emit(Reply("phase", "connected", "notice", Notice("game-mismatch")));
                return;
            }
            AutomationElement emulator = null;
            try { emulator = AutomationElement.FromHandle(MainWindow); } catch (ElementNotAvailableException) { }
            if (emulator != null && Named("Stop", ControlType.Button, emulator) != null) break;
        }
        Emit(Reply("phase", "starting"));
    }
    /// <summary>
    /// Runs the pure functions on JSON lines for testing. Each line names one in "fn" and gets
    /// {"ok":true,"result":…} or {"ok":false,"error":…}. No window or process is touched, and a bad
    /// line does not stop the loop.
    /// </summary>
    static void SelfTest(TextReader input) {
        string line;
        while ((line = input.ReadLine()) != null) {
            Dictionary<string,object> reply;
            try {
                var request = Json.Deserialize<Dictionary<string,object>>(line);
                string fn = Str(request, "fn");
                object value;
                if (fn == "classify") value = Classify(Str(request, "message"));
                else if (fn == "buffer") value = RecommendedBuffer(Strings(request, "pings"));
                else if (fn == "modal") { var modal = ClassifyModal(Str(request, "system"), Str(request, "title"), Strings(request, "texts")); value = modal == null ? null : Reply("code", modal.Code, "message", modal.Message, "button", modal.Button, "notice", modal.Notice, "accept", modal.Accept); }
                else if (fn == "players") {
                    var cells = new List<GridCell>();
                    object rawCells;
                    if (request.TryGetValue("cells", out rawCells) && rawCells is IEnumerable) foreach (object raw in (IEnumerable)rawCells) {
                        var cell = raw as Dictionary<string,object>; if (cell == null) continue;
                        int row, column;
                        // A non-numeric row or column becomes -1, which makes BuildPlayers place
                        // cells by position.
                        cells.Add(new GridCell { Name = Str(cell, "name"), Row = int.TryParse(Str(cell, "row"), out row) ? row : -1, Column = int.TryParse(Str(cell, "column"), out column) ? column : -1 });
                    }
                    var players = BuildPlayers(Strings(request, "headers"), cells);
                    value = Reply("players", players, "canStart", CanStart(Str(request, "role"), Bool(request, "startEnabled"), players, Bool(request, "playing")));
                }
                else if (fn == "game") { bool only; int index = SelectHostGame(Strings(request, "names"), Str(request, "gameId"), Str(request, "game"), out only); value = Reply("index", index, "onlyItem", only); }
                else if (fn == "address") value = AddressKind(Str(request, "address"));
                else if (fn == "members") value = ParseMembers(Str(request, "title"));
                else if (fn == "codes") value = ErrorCodes;
                else throw new Exception("Unknown self-test function.");
                reply = new Dictionary<string,object> { { "ok", true }, { "result", value } };
            } catch (Exception error) { reply = new Dictionary<string,object> { { "ok", false }, { "error", error.Message } }; }
            Output.WriteLine(Json.Serialize(reply)); Output.Flush();
        }
    }
    [MTAThread]
    static void Main(string[] args) {
        // Both streams use UTF-8 without a byte-order mark, so the first JSON line has no leading
        // mark.
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        if (args.Length > 0 && args[0] == "--selftest") { SelfTest(input); return; }
        string line;
        while ((line = input.ReadLine()) != null) {
            // Reset before parsing, so a line that cannot be parsed is answered with requestId 0.
            RequestId = 0;
            try {
                var request = Json.Deserialize<Dictionary<string,object>>(line);
                if (request == null) throw new Exception("Invalid multiplayer command.");
                // A non-numeric requestId throws here and is answered with id 0, since the
                // assignment never happens.
                RequestId = request.ContainsKey("requestId") ? Convert.ToInt32(request["requestId"]) : 0;
                string command = Str(request, "command");
                // "hello" works before init. status and start need a successful init, start only
                // for a host on a system other than "3ds", and anything else is answered as an
                // invalid command.
                if (command == "hello") Emit(Reply("phase", "hello", "protocol", Protocol, "build", Build()));
                else if (command == "init") Init(request);
                else if (Pid > 0 && command == "status") Status();
                else if (Pid > 0 && command == "start" && Role == "host" && SystemName != "3ds") Start();
                else throw new Exception("Invalid multiplayer command.");
            } catch (BridgeException error) { EmitError(error.Code, error.Message); }
            catch (Exception error) { EmitError(null, error.Message); }
        }
    }
}
