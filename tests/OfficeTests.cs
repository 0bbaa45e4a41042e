/*
 * The widget's jobs, one test each, then the rules they rest on. Widgets are real windows under
 * Xvfb, built and driven on one UI thread that all tests share, through the program's own handlers,
 * and talk to the room stand-in that Room starts on OFFICE_SITE with a copy of stubs/room as its data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Room : IDisposable {
    public static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public readonly string Data = Path.Combine(Path.GetTempPath(), "room-" + Guid.NewGuid().ToString("N"));
    Process stub;
    public Room() {
        foreach (var folder in new[] { "pets", "backdrops" }) { Directory.CreateDirectory(Path.Combine(Data, folder));
            foreach (var file in Directory.GetFiles(Path.Combine(Repository, "stubs/room", folder))) File.Copy(file, Path.Combine(Data, folder, Path.GetFileName(file))); }
        Start();
    }
    public string Pet(string name) => Path.Combine(Data, "pets", name + ".gif");
    public void Start() {
        var port = new Uri(Office.Site).Port;
        // The port and data folder are the two arguments RoomService.Main reads; the paths are
        // quoted because temp paths may contain spaces.
        stub = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Repository, "stubs/bin/Debug/net48/RoomService.exe") + "\" " + port + " \"" + Data + "\"") { UseShellExecute = false });
        // Returns as soon as a TCP connection succeeds, which means the listener is up. Each
        // failure sleeps 100 ms, and the SocketException is rethrown once tries passes 100, after
        // roughly ten seconds.
        for (var tries = 0; ; tries++) try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { if (tries > 100) throw; Thread.Sleep(100); }
    }
    public void Stop() { stub.Kill(); stub.WaitForExit(); }
    public void Dispose() { Stop(); Directory.Delete(Data, true); }
}

public class OfficeTests : IClassFixture<Room> {
    /// <summary>
    /// Lets the reflection helpers reach the widget's private and static members as well as its
    /// public ones.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// A file the widget saves, by the name of the static field that holds its path.
    /// </summary>
    static string Saved(string field) => (string)typeof(Widget).GetField(field, Any).GetValue(null);
    readonly Room room;
    public OfficeTests(Room room) { this.room = room; }

    /// <summary>
    /// Runs a test body on the one STA thread that all tests share (Mono's Windows Forms posts awaits
    /// to the first thread that made a synchronization context), so the widget's awaits come back to
    /// it while Until pumps messages; the widgets it opened are closed.
    /// </summary>
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
    /// <summary>
    /// Starts the single background STA thread that every Ui body runs on, one at a time and in the
    /// order queued. IsBackground keeps it from holding the test process open.
    /// </summary>
    static OfficeTests() {
        var thread = new Thread(() => {
            // Set before any work runs, so awaits inside widget code resume on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Blocks until the next body is queued, then runs it; bodies never overlap.
            foreach (var next in work.GetConsumingEnumerable()) next();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    /// <summary>
    /// Queues the body and blocks the test thread until the body and its cleanup have both run. A
    /// failure is rethrown on the test thread with its original stack trace.
    /// </summary>
    static void Ui(Action body) {
        Exception failure = null;
        var done = new ManualResetEventSlim();
        work.Add(() => {
            try { body(); } catch (Exception e) { failure = e; }
            // ToArray takes a snapshot first, because closing a form removes it from OpenForms
            // while the loop is running.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
            // Waits until every form has actually closed, so the next test starts with none open.
            // A close timeout is reported only when the body itself succeeded.
            try { Until(() => Application.OpenForms.Count == 0); } catch (Exception e) { failure = failure ?? e; }
            done.Set();
        });
        // failure is read only after done is set, and the UI thread writes it before setting done.
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    /// <summary>
    /// The condition is checked before the deadline on every pass, so one that becomes true at the
    /// deadline still passes. DoEvents keeps timers, paint and awaits moving while the loop waits.
    /// </summary>
    static void Until(Func<bool> done, int ms = 8000) {
        var clock = Stopwatch.StartNew();
        while (!done()) { if (clock.ElapsedMilliseconds > ms) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(10); }
    }
    /// <summary>
    /// Unlike Thread.Sleep, this keeps pumping messages, so the widget goes on syncing during the
    /// pause.
    /// </summary>
    static void Pause(int ms) { var clock = Stopwatch.StartNew(); Until(() => clock.ElapsedMilliseconds >= ms); }
    /// <summary>
    /// Get and Set look up the field on the target's runtime type.
    /// </summary>
    static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, Any).GetValue(target);
    static void Set(object target, string name, object value) => target.GetType().GetField(name, Any).SetValue(target, value);
    /// <summary>
    /// Always looks up the method on Widget; a null target calls a static method. Invoke wraps
    /// anything the method throws in a TargetInvocationException.
    /// </summary>
    static object Call(object target, string name, params object[] args) => typeof(Widget).GetMethod(name, Any).Invoke(target, args);
    /// <summary>
    /// The widget's own clock, which TakeBall passes to Position as the time base for ball motion.
    /// </summary>
    static long Now(Widget widget) => Get<Stopwatch>(widget, "clock").ElapsedMilliseconds;
    /// <summary>
    /// Null before joining and after leaving, as the lobby tests assert.
    /// </summary>
    static Welcome Me(Widget widget) => Get<Welcome>(widget, "me");
    /// <summary>
    /// Null until widget has received other from the room. other must already have joined, because
    /// its own Me is read.
    /// </summary>
    static RemoteAnimal Seen(Widget widget, Widget other) => Get<Dictionary<string, RemoteAnimal>>(widget, "peers").TryGetValue(Me(other).id, out var peer) ? peer : null;
    /// <summary>
    /// Builds a WM_KEYDOWN (0x100) whose lParam carries bit 30 only when repeat is true. Calling
    /// ProcessCmdKey directly skips the message pump, so KeyRepeat never clears that bit here.
    /// Returns whether the widget handled the key.
    /// </summary>
    static bool Key(Widget widget, Keys key, bool repeat = false) => (bool)Call(widget, "ProcessCmdKey", Message.Create(widget.Handle, 0x100, (IntPtr)(int)key, (IntPtr)(repeat ? 0x40000000 : 0)), key);
    /// <summary>
    /// Matches the first item whose text contains text; First throws if there is none.
    /// </summary>
    static ToolStripItem Item(ToolStripItemCollection items, string text) => items.Cast<ToolStripItem>().First(item => item.Text.Contains(text));
    static ToolStripItem MenuItem(Widget widget, string text) => Item(Get<ContextMenuStrip>(widget, "menu").Items, text);
    /// <summary>
    /// One DoEvents after Show lets the new window handle its pending messages before the test
    /// touches it.
    /// </summary>
    static Widget Open() { var widget = new Widget(); widget.Show(); Application.DoEvents(); return widget; }
    /// <summary>
    /// species is an index into the pet combo box. The wait ends once the join reply has set me.
    /// </summary>
    static Widget Enter(string name, int species = 0) {
        var widget = Open(); Get<TextBox>(widget, "nickname").Text = name; Get<ComboBox>(widget, "pet").SelectedIndex = species;
        Get<Button>(widget, "enter").PerformClick(); Until(() => Me(widget) != null); return widget;
    }
    /// <summary>
    /// Puts an animal at a spot and waits until the service has it there, as seen by another widget.
    /// </summary>
    static void Place(Widget widget, double x, double y, Widget watcher) {
        // Exact equality with the watcher's view proves that one full sync round trip carried the
        // new spot through the room.
        Me(widget).x = x; Me(widget).y = y; Until(() => Seen(watcher, widget) != null && Seen(watcher, widget).x == x && Seen(watcher, widget).y == y);
    }
    /// <summary>
    /// Walks to the ball at rest each tick until the service hands it over.
    /// </summary>
    static void TakeBall(Widget widget) {
        Until(() => { var ball = Get<RoomBall>(widget, "roomBall"); if (ball == null) return false; if (ball.owner == Me(widget).id) return true;
            var at = ball.Position(Now(widget), out _); Me(widget).x = at.X; Me(widget).y = at.Y; return false; });
    }

    /// <summary>
    /// Checked straight after Open: the lobby's name box and enter button are visible, and the two
    /// browser buttons are found by their exact texts.
    /// </summary>
    [Fact]
    public void StartShowsTheLobby() => Ui(() => {
        var widget = Open();
        Assert.True(Get<TextBox>(widget, "nickname").Visible && Get<Button>(widget, "enter").Visible);
        Assert.Equal(10, Get<ComboBox>(widget, "pet").Items.Count);
        Assert.Equal(2, Get<Panel>(widget, "lobby").Controls.OfType<Button>().Count(button => button.Text == "내 동물 등록…" || button.Text == "등록 캐릭터 관리"));
    });

    [Fact]
    public void JoinShowsTheOwnPetWithItsName() => Ui(() => {
        // Entering with an empty nickname only shows a note and never joins. " Tom " then reaches
        // peers trimmed, with combo index 3 as pet 3, and the joined window is 384×136.
        var lobby = Open(); Get<Button>(lobby, "enter").PerformClick();
        Assert.Equal("닉네임을 입력해 주세요.", Get<Label>(lobby, "note").Text);
        var tom = Enter(" Tom ", 3); var watcher = Enter("Watcher");
        Assert.False(Get<Panel>(tom, "lobby").Visible); Assert.Equal(new Size(384, 136), tom.ClientSize);
        Until(() => Seen(watcher, tom) != null && Seen(watcher, tom).name == "Tom" && Seen(watcher, tom).pet == 3);
    });

    [Fact]
    public void UnreachableServiceKeepsTheLobbyAndTheRoomRetries() => Ui(() => {
        var inside = Enter("Inside"); var lobby = Open(); Get<TextBox>(lobby, "nickname").Text = "Outside";
        room.Stop();
        try {
            Get<Button>(lobby, "enter").PerformClick();
            Until(() => Get<Label>(lobby, "note").Text == "방에 연결하지 못했어요. 인터넷 연결을 확인해 주세요.");
            Assert.True(Get<Panel>(lobby, "lobby").Visible); Assert.Null(Me(lobby));
            Until(() => Get<string>(inside, "error") == "연결 재시도 중"); Assert.NotNull(Me(inside));
            var call = Office.Call<object>(new { action = "backgrounds" }); Until(() => call.IsCompleted);
            Assert.IsType<HttpRequestException>(call.Exception.InnerException);
        } finally { room.Start(); }
    });

    /// <summary>
    /// From 440,140, holding Right and Up drives the walker until peers see 465,132. It is still
    /// there 200 ms later, so it is held there rather than passing through.
    /// </summary>
    [Fact]
    public void ArrowsWalkInsideTheFieldAndPeersSeeIt() => Ui(() => {
        var walker = Enter("Walker"); var watcher = Enter("Watcher");
        Place(walker, 440, 140, watcher);
        Call(walker, "OnKeyDown", new KeyEventArgs(Keys.Right)); Call(walker, "OnKeyDown", new KeyEventArgs(Keys.Up));
        Until(() => Seen(watcher, walker).x == 465 && Seen(watcher, walker).y == 132);
        Pause(200); Assert.Equal(465, Me(walker).x); Assert.Equal(132, Me(walker).y);
    });

    [Fact]
    public void ChatShowsTheBubbleAndBlankOrEscapeCloses() => Ui(() => {
        // The line break in the typed text reaches both widgets as a single space. Blank text and
        // Escape each close the bar.
        var talker = Enter("Talker"); var watcher = Enter("Watcher"); var bar = Get<Panel>(talker, "chatBar");
        Key(talker, Keys.Return); Assert.True(bar.Visible);
        Get<ChatInput>(talker, "chat").Text = "hello\r\nroom"; Key(talker, Keys.Return);
        Until(() => !bar.Visible && Me(talker).message == "hello room" && Seen(watcher, talker)?.message == "hello room");
        Key(talker, Keys.Return); Get<ChatInput>(talker, "chat").Text = "  "; Key(talker, Keys.Return); Assert.False(bar.Visible);
        Key(talker, Keys.Return); Key(talker, Keys.Escape); Assert.False(bar.Visible);
    });

    [Fact]
    public void EffectKeysPlayAndPeersSeeThem() => Ui(() => {
        var actor = Enter("Actor"); var watcher = Enter("Watcher");
        Key(actor, Keys.D3); Assert.Equal(3, Me(actor).effect);
        Until(() => Seen(watcher, actor)?.effectSeq == 1 && Seen(watcher, actor).effect == 3);
        Key(actor, Keys.D5, true); Assert.Equal(1, Me(actor).effectSeq);
        ((ToolStripMenuItem)MenuItem(actor, "숫자키 효과")).DropDownItems[5].PerformClick();
        Until(() => Seen(watcher, actor).effectSeq == 2 && Seen(watcher, actor).effect == 6);
    });

    [Fact]
    public void FireballHitsAndPushesAPeerUnlessItsShieldIsUp() => Ui(() => {
        var shooter = Enter("Shooter"); var target = Enter("Target");
        Place(shooter, 100, 240, target); Place(target, 200, 240, shooter);
        Key(target, Keys.D8); Until(() => !Get<bool>(target, "shieldPending"));
        Key(shooter, Keys.D7);
        Until(() => Get<FireShot[]>(shooter, "fires").Any(shot => shot.blocked == Me(target).id));
        Pause(600); Assert.Equal(200, Me(target).x);
        Set(shooter, "fireTime", -5000L); Pause(2000);
        Key(shooter, Keys.D7); Until(() => Me(target).x > 217.5);
    });

    [Fact]
    public void PassSnapsToAPeerAheadAndAChargedShotScores() => Ui(() => {
        // The kicker's pass predicts a snap onto the mate ahead: the ball's spot plus its aim
        // lands on the mate at 160,185, to 0 decimals. After taking the ball at 400,190, the mate
        // holds D for 300 ms to charge and releases it. The shot's aim has a positive x, so the
        // goal is scored in the side-1 net at x = 460.
        var kicker = Enter("Kicker"); var mate = Enter("Mate");
        TakeBall(kicker); Place(kicker, 100, 200, mate); Place(mate, 160, 185, kicker);
        Key(kicker, Keys.S); var pass = Get<RoomBall>(kicker, "pendingKick");
        Assert.Equal(160, pass.x + pass.dx, 0); Assert.Equal(185, pass.y + pass.dy, 0);
        Until(() => Get<RoomBall>(mate, "roomBall").kind == "pass");
        TakeBall(mate); Place(mate, 400, 190, kicker);
        Key(mate, Keys.D); Pause(300); Assert.True(Get<long>(mate, "charging") >= 0);
        Call(mate, "OnKeyUp", new KeyEventArgs(Keys.D));
        Until(() => Get<RoomBall>(kicker, "roomBall").goal?.side == 1);
    });

    [Fact]
    public void GoalDisplayIsKeptAcrossRestarts() => Ui(() => {
        File.Delete(Saved("GoalPath"));
        var first = Open(); var toggle = Get<ToolStripMenuItem>(first, "goalDisplay");
        Assert.True(toggle.Checked); toggle.PerformClick(); Assert.False(toggle.Checked);
        Assert.False(Get<ToolStripMenuItem>(Open(), "goalDisplay").Checked);
        toggle.PerformClick(); Assert.True(Get<ToolStripMenuItem>(Open(), "goalDisplay").Checked);
    });

    [Fact]
    public void BackdropIsChosenAndKeptAcrossRestarts() => Ui(() => {
        File.Delete(Saved("BackdropPath"));
        var widget = Enter("Painter"); var menu = ((ToolStripMenuItem)MenuItem(widget, "내 배경 바꾸기")).DropDownItems;
        Item(menu, "투명").PerformClick();
        Assert.Equal(widget.TransparencyKey, widget.BackColor); Assert.True(Get<ToolStripMenuItem>(widget, "resizeBorder").Available);
        Until(() => menu.Count == 3); Item(menu, "Night").PerformClick();
        Assert.Equal(Color.Empty, widget.TransparencyKey);
        var again = Open(); Assert.Equal("night", Get<string>(again, "backdropId"));
        Until(() => Get<Dictionary<string, Bitmap>>(again, "backdrops").ContainsKey("night"));
    });

    [Fact]
    public void ChangedPetIsSeenByPeers() => Ui(() => {
        // PopulatePets fills the list that ChooseListedPet indexes. The change reaches peers
        // through the next sync.
        var actor = Enter("Actor"); var watcher = Enter("Watcher");
        Call(actor, "PopulatePets"); Call(actor, "ChooseListedPet", 5);
        Assert.Equal(5, Me(actor).pet); Until(() => Seen(watcher, actor)?.pet == 5);
    });

    [Fact]
    public void FlippedFacingIsKeptForThatPet() => Ui(() => {
        // The facing is saved in one file per pet, deleted before and after the test. Pet 2
        // rejoins flipped (face −1) while pet 3 keeps the default face 1.
        File.Delete((string)Call(null, "FacingPath", 2));
        var actor = Enter("Actor", 2); var watcher = Enter("Watcher");
        Assert.Equal(1, Me(actor).face); MenuItem(actor, "좌우 반전").PerformClick(); Assert.Equal(-1, Me(actor).face);
        Until(() => Seen(watcher, actor)?.face == -1);
        Assert.Equal(-1, Me(Enter("Again", 2)).face); Assert.Equal(1, Me(Enter("Other", 3)).face);
        File.Delete((string)Call(null, "FacingPath", 2));
    });

    [Fact]
    public void RegisteredPetsAreListedAnimatedAndLeaveWhenRemoved() => Ui(() => {
        var widget = Open(); var names = Get<ComboBox>(widget, "pet").Items;
        Until(() => names.Contains("Mochi"));
        var clip = Get<Dictionary<int, PetClip>>(widget, "customArt")[10];
        Assert.True(clip.Original); Assert.NotSame(clip.At(0), clip.At(Get<int[]>(clip, "delays")[0]));
        File.Copy(room.Pet("10 Mochi"), room.Pet("11 Mugi"));
        Call(widget, "RefreshCatalog"); Until(() => names.Contains("Mugi"));
        File.Delete(room.Pet("11 Mugi"));
        Call(widget, "RefreshCatalog"); Until(() => !names.Contains("Mugi")); Assert.DoesNotContain(11, Get<List<int>>(widget, "petIds"));
    });

    [Fact]
    public void DragMovesTheWindowAndItsEdgeResizesInDesktopMode() => Ui(() => {
        // Dragging from 100,60 to 70,40 moves the window by −30,−20. With the transparent
        // backdrop, a press at x = 2 falls inside the seven-pixel left edge, and a 50-pixel drag
        // left widens the window to 434 while the right side stays put. The height follows the
        // 384:136 ratio: 434·136/384 ≈ 153.7, which rounds to 154.
        var widget = Enter("Mover"); var start = widget.Bounds;
        Call(widget, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 60, 0));
        Call(widget, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, 70, 40, 0));
        Assert.Equal(new Point(start.X - 30, start.Y - 20), widget.Location);
        Call(widget, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 70, 40, 0));
        Call(widget, "ChooseBackdrop", "transparent"); start = widget.Bounds;
        Call(widget, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 2, 60, 0));
        Call(widget, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, -48, 60, 0));
        Assert.Equal(new Rectangle(start.Right - 434, start.Y, 434, 154), widget.Bounds);
        // Deleting the saved backdrop keeps transparent mode from carrying over to later widgets.
        File.Delete(Saved("BackdropPath"));
    });

    [Fact]
    public void LeavingReturnsToTheLobbyAndPeersDropThePet() => Ui(() => {
        var leaver = Enter("Leaver"); var watcher = Enter("Watcher"); Until(() => Seen(watcher, leaver) != null);
        var id = Me(leaver).id; MenuItem(leaver, "방에서 나가기").PerformClick();
        Until(() => Get<Panel>(leaver, "lobby").Visible); Assert.Null(Me(leaver));
        Until(() => !Get<Dictionary<string, RemoteAnimal>>(watcher, "peers").ContainsKey(id));
    });

    [Fact]
    public void ClosingTellsTheServiceToLeave() => Ui(() => {
        var closer = Enter("Closer"); var watcher = Enter("Watcher"); Until(() => Seen(watcher, closer) != null);
        // The same 8 s versus 15 s margin applies here: the closing widget must still send its
        // leave before it is disposed.
        var id = Me(closer).id; MenuItem(closer, "위젯 종료").PerformClick();
        Until(() => closer.IsDisposed); Until(() => !Get<Dictionary<string, RemoteAnimal>>(watcher, "peers").ContainsKey(id));
    });

    [Fact]
    public void ExpiredSessionReturnsToTheLobbyWithTheRejoinMessage() => Ui(() => {
        var widget = Enter("Forgotten");
        var leave = Office.Call<object>(new { action = "leave", token = Me(widget).token }); Until(() => leave.IsCompleted);
        Until(() => Get<Panel>(widget, "lobby").Visible);
        Assert.Null(Me(widget)); Assert.Equal("방 연결이 만료됐어요. 다시 입장해 주세요.", Get<Label>(widget, "note").Text);
    });

    [Fact]
    public void StudioAndManageOpenTheBrowserOrSayWhereToGo() => Ui(() => {
        // This machine has no browser, so each button says where to go instead.
        var widget = Open(); var buttons = Get<Panel>(widget, "lobby").Controls.OfType<Button>().ToArray(); var note = Get<Label>(widget, "note");
        // The buttons are found by their exact texts, the same texts StartShowsTheLobby counts.
        buttons.First(button => button.Text == "내 동물 등록…").PerformClick();
        Assert.Equal("웹 사무실의 ‘내 동물 등록’을 열어 주세요.", note.Text);
        buttons.First(button => button.Text == "등록 캐릭터 관리").PerformClick();
        Assert.Equal("웹 사무실에서 등록 캐릭터 관리를 열어 주세요.", note.Text);
    });

    // The rules the jobs rest on, on widgets that need not join: me, the ball and peers are set by hand.
    static Widget Alone() {
        // The widget is never shown and never joins. Setting me and a travelDir of 1 by hand lets
        // Kick aim along +x, as pass.dx = 1 shows.
        var widget = new Widget(); Set(widget, "me", new Welcome { id = "me", x = 100, y = 200 }); Set(widget, "travelDir", 1); return widget;
    }

    [Fact]
    public void BallLeavesFastAndRestsAtRangeAlongItsAim() {
        // Before Start, t is clamped to 0, so the ball sits at its start point. At 1260 ms, t =
        // 0.5 and rolled = 69·0.75 = 51.75. At rest, rolled is 69 along the unit aim (0.6, 0.8),
        // which gives 141.4 and 105.2. A held ball has no aim, so it stays where it is.
        var ball = new RoomBall { x = 100, y = 50, dx = 3, dy = 4, range = 69, duration = 520, Start = 1000 };
        Assert.Equal(new PointF(100, 50), ball.Position(900, out var rolled)); Assert.Equal(0, rolled);
        ball.Position(1260, out rolled); Assert.Equal(51.75, rolled, 2);
        var rest = ball.Position(9000, out rolled); Assert.Equal(69, rolled); Assert.Equal(141.4, rest.X, 3); Assert.Equal(105.2, rest.Y, 3);
        Assert.Equal(new PointF(7, 8), new RoomBall { x = 7, y = 8, owner = "me" }.Position(9000, out rolled)); Assert.Equal(0, rolled);
    }

    [Fact]
    public void KickReachesSeventeenUnitsPassesAheadOnlyAndChargesTheShot() => Ui(() => {
        // From me at 100, a ball at 118 is 18 units away, past the 17-unit reach, so there is no
        // kick. At 116 it kicks, and the peer behind is ignored, leaving a plain 69-unit, 520 ms
        // pass. After 425 ms of charging the power is close to 0.5: 115 + 150·0.5 = 190 and 740 +
        // 240·0.5 = 860. The ranges allow for the milliseconds that pass between Set and Kick.
        var widget = Alone(); Set(widget, "roomBall", new RoomBall { x = 118, y = 200 });
        Call(widget, "Kick", false); Assert.Null(Get<RoomBall>(widget, "pendingKick"));
        Get<Dictionary<string, RemoteAnimal>>(widget, "peers")["behind"] = new RemoteAnimal(new Animal { id = "behind", x = 40, y = 200 });
        Set(widget, "roomBall", new RoomBall { x = 116, y = 200 }); Call(widget, "Kick", false);
        var pass = Get<RoomBall>(widget, "pendingKick"); Assert.Equal(1, pass.dx); Assert.Equal(69, pass.range); Assert.Equal(520, pass.duration);
        Set(widget, "pendingKick", null); Set(widget, "charging", Now(widget) - 425); Call(widget, "Kick", true);
        var shot = Get<RoomBall>(widget, "pendingKick"); Assert.InRange(shot.range, 190, 192); Assert.InRange(shot.duration, 860, 863);
    });

    [Fact]
    public void PeersEaseTowardTheirPositionAndStopOnIt() {
        // Starting from 0 with a target of 30, the peer reaches 10.8 after 0.1 s and is walking.
        // After 1 s more it rests exactly on 30, and the next step reports it as no longer
        // walking.
        var peer = new RemoteAnimal(new Animal { x = 0, y = 0 }); peer.Receive(new Animal { x = 30, y = 0 });
        peer.Advance(0.1); Assert.Equal(10.8, peer.x, 6); Assert.True(peer.Walking);
        peer.Advance(1); Assert.Equal(30, peer.x); peer.Advance(0.1); Assert.False(peer.Walking);
    }

    [Fact]
    public void EdgesAreSevenPixelsAndResizingKeepsTheRatioAboveTheMinimum() {
        // On a 384-wide window, x = 6 is in the left edge, 7 is inside, and 377 = 384 − 7 is in
        // the right edge. Dragging the top edge down by 300 stops at 192×68, half of 384×136, with
        // the bottom kept at 636.
        Assert.Equal(new[] { -1, 0, 1 }, new[] { 6, 7, 377 }.Select(x => (int)Call(null, "Edge", x, 384)));
        Assert.Equal(new Rectangle(1000, 568, 192, 68), Call(null, "DragBounds", new Rectangle(1000, 500, 384, 136), 0, -1, 0, 300));
    }

    [Fact]
    public void ClipsKeepGifDelaysAndReadCatalogPixels() {
        // A two-frame GIF is built in memory with delays of 5 and 0. At 60 ms the second frame
        // shows. It is still showing at 1330 ms, and by 1350 ms the loop is back on frame one.
        byte[] Frame(byte delay) => new byte[] { 0x21, 0xF9, 4, 0, delay, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0 };
        var gif = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255 }.Concat(Frame(5)).Concat(Frame(0)).Concat(new byte[] { 0x3B }).ToArray();
        using (var clip = new PetClip(gif)) { Assert.NotSame(clip.At(0), clip.At(60)); Assert.Same(clip.At(60), clip.At(1330)); Assert.Same(clip.At(0), clip.At(1350)); }
        // 576 pixels is 24×24, each in RGBA order, and they read back as opaque red. Twelve bytes
        // cannot fill that size, so PetClip throws.
        var red = Convert.ToBase64String(Enumerable.Repeat(new byte[] { 255, 0, 0, 255 }, 576).SelectMany(pixel => pixel).ToArray());
        using (var clip = new PetClip(new RegisteredPet { pixels = red })) Assert.Equal(Color.FromArgb(255, 255, 0, 0).ToArgb(), clip.At(0).GetPixel(0, 0).ToArgb());
        Assert.Throws<FormatException>(() => new PetClip(new RegisteredPet { pixels = Convert.ToBase64String(new byte[12]) }));
    }

    [Fact]
    public void EffectsResendUntilAckedAndFireShieldAndPushKeepTheirLimits() => Ui(() => {
        var widget = Alone(); var me = Me(widget);
        Call(widget, "StartEffect", 2); Assert.NotNull(Call(widget, "PendingEffect", me));
        Set(widget, "acknowledgedEffect", me.effectSeq); Assert.Null(Call(widget, "PendingEffect", me));
        me.effectSeq++; me.EffectStart -= 1920; Assert.Null(Call(widget, "PendingEffect", me));
        Set(widget, "fireTime", -5000L); Call(widget, "Fire"); Call(widget, "Fire"); Assert.Single(Get<FireShot[]>(widget, "fires"));
        Call(widget, "ReceiveFire", new[] { new FireShot { source = "other" } }, Now(widget)); Assert.Equal("me", Get<FireShot[]>(widget, "fires").Single().source);
        Call(widget, "RaiseShield"); var shield = Get<Dictionary<string, ShieldState>>(widget, "guards")["me"];
        Call(widget, "RaiseShield"); Assert.Same(shield, Get<Dictionary<string, ShieldState>>(widget, "guards")["me"]);
        // Hit number 5 with dir −1 pushes by −18 once. Receiving the same hit number again adds
        // nothing.
        var hit = new[] { new FireShot { source = "me", victim = "me", hit = 5, dir = -1 } };
        Call(widget, "ReceiveFire", hit, Now(widget)); Assert.Equal(-18, Get<double>(widget, "push"));
        Set(widget, "push", 0.0); Call(widget, "ReceiveFire", hit, Now(widget)); Assert.Equal(0, Get<double>(widget, "push"));
    });

    [Fact]
    public void CatalogReadsEveryPageAndARemovedSelectionFallsBack() => Ui(() => {
        var widget = Open(); var petIds = Get<List<int>>(widget, "petIds"); Until(() => petIds.Contains(10) && !Get<bool>(widget, "readingCatalog"));
        var names = Enumerable.Range(21, 9).Select(id => id + " Copy" + id).ToArray();
        foreach (var name in names) File.Copy(room.Pet("10 Mochi"), room.Pet(name));
        try {
            Call(widget, "RefreshCatalog"); Until(() => !Get<bool>(widget, "readingCatalog")); Assert.Contains(29, petIds);
            var pet = Get<ComboBox>(widget, "pet"); pet.SelectedIndex = petIds.IndexOf(29); var after = Get<int>(widget, "removedAfter");
            File.Delete(room.Pet(names[8])); Call(widget, "RefreshCatalog");
            Until(() => !petIds.Contains(29)); Assert.Equal(0, pet.SelectedIndex); Assert.True(Get<int>(widget, "removedAfter") > after);
        } finally { foreach (var name in names) File.Delete(room.Pet(name)); }
    });
}
