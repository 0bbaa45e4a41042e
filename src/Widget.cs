/*
 * Runs a desktop room widget with two modes: a lobby form, and a borderless always-on-top room
 * view drawn in a fixed 480×170 logical space that is scaled to the client size. A 30 ms timer
 * drives UpdateWorld, which moves the local animal from held arrow keys, advances peers and
 * knockback, and schedules Sync. Sync posts local position and pending actions (kick, fireball,
 * shield, effect, pet change) through Office.Call, then merges the snapshot into peers, ball,
 * shots and shields for OnPaint to draw. The `me` field marks the session: null means lobby, and
 * async continuations compare it with a captured value so replies from an earlier session are
 * dropped. Catalog and backdrop loads run asynchronously behind reading flags, and backdrop, goal
 * display and per-species facing persist as small text files under local app data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class Widget : Form {
    /// <summary>
    /// Indexed by effect number minus one for the menu and the 1–8 keys; numbers 7 and 8 are
    /// diverted to Fire and RaiseShield instead of the sprite effects.
    /// </summary>
    private static readonly string[] effectNames = { "회오리", "찌릿", "잔상", "비눗방울", "낙엽바람", "그림자 잠수", "파이어볼", "쉴드" };
    /// <summary>
    /// In desktop mode this is both the clear colour and the TransparencyKey, so any pixel painted
    /// in exactly this colour lets the desktop show through.
    /// </summary>
    private static readonly Color ClearColor = Color.FromArgb(1, 2, 3);
    private static readonly Color LobbyColor = Color.FromArgb(245, 245, 232);
    private static readonly string BackdropPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PocketOffice", "backdrop.txt");
    /// <summary>
    /// Sits in the same folder as the backdrop file, so one CreateDirectory call prepares both.
    /// </summary>
    private static readonly string GoalPath = Path.Combine(Path.GetDirectoryName(BackdropPath), "goals.txt");
    /// <summary>
    /// MaxLength caps a chat line at 80 characters before SendChat collapses line breaks.
    /// </summary>
    private readonly ChatInput chat = new ChatInput { Multiline = true, WordWrap = true, AcceptsReturn = false, MaxLength = 80, AccessibleName = "내 캐릭터 말풍선 입력",
        BorderStyle = BorderStyle.None, BackColor = Color.Cornsilk, ForeColor = Color.FromArgb(51, 46, 40) };
    private readonly Panel chatBar = new Panel { Visible = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.Cornsilk };
    /// <summary>
    /// Measured in client pixels rather than logical units, because OnPaint draws the chat tail
    /// after ResetTransform.
    /// </summary>
    private int bubbleTipX;
    /// <summary>
    /// The effectSeq the server last echoed for the local animal; once it matches me.effectSeq,
    /// PendingEffect stops resending the effect.
    /// </summary>
    private int acknowledgedEffect;
    /// <summary>
    /// The last nonzero horizontal input (-1 or 1), reset to 1 on join. It supplies effect,
    /// fireball and shield direction, and AimX when no arrow is held.
    /// </summary>
    private int travelDir;
    /// <summary>
    /// roomBall comes from the server; pendingKick is a local prediction drawn in its place until a
    /// sync reply carrying a ball arrives.
    /// </summary>
    private RoomBall roomBall, pendingKick;
    private readonly Bitmap effectAtlas;
    /// <summary>
    /// Blocks a second chat post while one is still awaiting the server.
    /// </summary>
    private bool sending;
    private readonly Panel lobby;
    private readonly TextBox nickname;
    private readonly ComboBox pet;
    private readonly Button enter;
    private readonly Label note;
    private readonly ContextMenuStrip menu = new ContextMenuStrip();
    /// <summary>
    /// Only arrow keys enter this set, via KeyDown; Horizontal and Vertical read it each tick.
    /// </summary>
    private readonly HashSet<Keys> held = new HashSet<Keys>();
    private readonly Timer timer = new Timer { Interval = 30 };
    /// <summary>
    /// Every timestamp in the widget (tick, next, Start, EffectStart, charging, fireTime) is
    /// milliseconds on this stopwatch.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Bitmap roomImage;
    private readonly Art art;
    private readonly Font tagFont = new Font("Malgun Gothic", 9, FontStyle.Bold, GraphicsUnit.Pixel);
    private Welcome me;
    private readonly Dictionary<string, RemoteAnimal> peers = new Dictionary<string, RemoteAnimal>();
    private string error = "";
    /// <summary>
    /// busy marks a Sync in flight, leaving marks LeaveRoom in progress, and walking records
    /// whether the local animal moved this tick.
    /// </summary>
    private bool busy, leaving, walking;
    private Point? dragOrigin;
    private Rectangle originalBounds;
    /// <summary>
    /// Edge signs captured at mouse-down: both zero means the drag moves the window, otherwise it
    /// resizes from that edge or corner.
    /// </summary>
    private int dragX, dragY;
    /// <summary>
    /// tick is the previous UpdateWorld time; next is when the next Sync may start, and setting it
    /// to 0 forces a Sync on the next tick.
    /// </summary>
    private long tick, next;
    private readonly Dictionary<int, PetClip> customArt = new Dictionary<int, PetClip>();
    /// <summary>
    /// Maps each lobby combobox index to a species id. Indices 0–9 are the built-in art, and custom
    /// ids are appended in the same order as pet.Items.
    /// </summary>
    private readonly List<int> petIds = Enumerable.Range(0, 10).ToList();
    private readonly Timer catalogTimer = new Timer { Interval = 5000 };
    /// <summary>
    /// catalogAfter starts at 9, so the first catalog request asks only for ids from 10 up;
    /// removedAfter is the last removal revision already applied.
    /// </summary>
    private int catalogAfter = 9, removedAfter = 0;
    private bool readingCatalog;
    /// <summary>
    /// A pet change that Sync keeps sending as changePet until a reply arrives with no newer
    /// request made since.
    /// </summary>
    private int? requestedPet;
    private readonly ToolStripMenuItem changePetMenu = new ToolStripMenuItem("캐릭터 바꾸기");
    private readonly ListBox petList = new ListBox { BorderStyle = BorderStyle.None, IntegralHeight = false, AccessibleName = "캐릭터 바꾸기" };
    /// <summary>
    /// Snapshot of petIds taken when the pet submenu opens, so list indices stay valid if the
    /// catalog changes while it is open.
    /// </summary>
    private int[] listedPets = new int[0];
    private readonly ToolStripMenuItem backdropMenu = new ToolStripMenuItem("내 배경 바꾸기");
    private readonly ToolStripMenuItem resizeBorder = new ToolStripMenuItem("크기 조절 테두리") { CheckOnClick = true, Visible = false };
    private readonly Dictionary<string, Bitmap> backdrops = new Dictionary<string, Bitmap>();
    private string backdropId = "office";
    private bool readingBackdrops;
    /// <summary>
    /// Starts a minute in the past so the first menu opening is allowed to refresh backdrops.
    /// </summary>
    private long lastBackdropRead = -60000;
    private readonly ToolStripMenuItem goalDisplay = new ToolStripMenuItem("골대·효과 표시") { CheckOnClick = true, Checked = true };
    private readonly Bitmap netAtlas;
    private readonly ToolStripMenuItem flipFacing = new ToolStripMenuItem("내 캐릭터 좌우 반전");
    /// <summary>
    /// Cache of per-species facing signs, filled lazily from disk by FacingSign.
    /// </summary>
    private readonly Dictionary<int, int> facingSigns = new Dictionary<int, int>();
    /// <summary>
    /// charging is -1 unless D is held, otherwise the press time. fireTime starts 5 s back so the 3
    /// s fireball cooldown has already expired, and lastPush is the newest knockback hit value
    /// applied.
    /// </summary>
    private long charging = -1, fireTime = -5000, lastPush;
    private int playSeq;
    /// <summary>
    /// Knockback distance still to apply along x, in logical units, consumed gradually by
    /// UpdateWorld.
    /// </summary>
    private double push;
    /// <summary>
    /// Set by Fire and cleared only when a snapshot lists a shot from the local animal.
    /// </summary>
    private bool firing;
    private FireShot[] fires = new FireShot[0];
    private readonly Dictionary<string, ShieldState> guards = new Dictionary<string, ShieldState>();
    /// <summary>
    /// True while a locally raised shield has not yet been carried by a sync request.
    /// </summary>
    private bool shieldPending;

    public Widget() {
        Text = "작은 발자국"; Font = new Font("Malgun Gothic", 10); BackColor = LobbyColor; DoubleBuffered = true;
        KeyPreview = true; MaximizeBox = false;
        // The resource bitmap is copied so the copy stays valid after the stream is disposed,
        // since a GDI+ bitmap built on a stream needs that stream open; the same pattern repeats
        // for the room and goal images.
        using (var stream = typeof(Widget).Assembly.GetManifestResourceStream("effects.png")) using (var image = new Bitmap(stream)) effectAtlas = new Bitmap(image);
        using (var stream = typeof(Widget).Assembly.GetManifestResourceStream("room.bmp")) using (var image = new Bitmap(stream)) roomImage = new Bitmap(image);
        // Any saved id is accepted here. If it names a backdrop not loaded yet, OnPaint falls back
        // to roomImage until RefreshBackdrops adds it.
        try { if (File.Exists(BackdropPath)) backdropId = File.ReadAllText(BackdropPath).Trim(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        using (var stream = typeof(Widget).Assembly.GetManifestResourceStream("goals.png")) using (var image = new Bitmap(stream)) netAtlas = new Bitmap(image);
        // Goal display stays on unless the file holds exactly "off"; a read failure keeps the
        // menu's initial checked state.
        try { goalDisplay.Checked = !File.Exists(GoalPath) || File.ReadAllText(GoalPath) != "off"; } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Persists the menu's current check state and repaints so the goals appear or vanish at
        // once.
        goalDisplay.Click += (sender, args) => {
            try { Directory.CreateDirectory(Path.GetDirectoryName(GoalPath)); File.WriteAllText(GoalPath, goalDisplay.Checked ? "on" : "off"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Invalidate();
        };
        AddBackdrop("office", "노을빛 사무실", roomImage);
        // The transparent entry has no bitmap; DesktopMode clears to ClearColor instead of drawing
        // it.
        AddBackdrop("transparent", "투명 · 바탕화면 보기", null);
        // Supplies patterns and palettes for the built-in species drawn pixel by pixel in Sprite.
        using (var reader = new StreamReader(typeof(Widget).Assembly.GetManifestResourceStream("pets.json"))) art = new JavaScriptSerializer().Deserialize<Art>(reader.ReadToEnd());
        lobby = new Panel { Dock = DockStyle.Fill }; Controls.Add(lobby);
        AddLabel("노을빛 사무실", 18, 12, 340, 32).Font = new Font(Font.FontFamily, 17, FontStyle.Bold);
        AddLabel("닉네임", 18, 54, 175, 22); AddLabel("캐릭터", 216, 54, 128, 22);
        nickname = new TextBox { Location = new Point(18, 79), Size = new Size(180, 28), MaxLength = 16 };
        pet = new ComboBox { Location = new Point(216, 79), Size = new Size(130, 28), MaxDropDownItems = 6, DropDownStyle = ComboBoxStyle.DropDownList };
        // The order of these names must match species ids 0–9 in petIds, because
        // petIds[pet.SelectedIndex] picks the species sent on join.
        pet.Items.AddRange(new object[] { "고양이", "여우", "토끼", "강아지", "펭귄", "판다", "개구리", "오리", "고슴도치", "너구리" });
        pet.SelectedIndex = 0;
        var studio = new Button { Text = "내 동물 등록…", Location = new Point(18, 116), Size = new Size(150, 30) };
        lobby.Controls.Add(studio);
        // If the browser cannot be started, a hint is placed in the lobby note instead.
        studio.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("https://widget-studio.example/#studio") { UseShellExecute = true }); } catch { note.Text = "웹 사무실의 ‘내 동물 등록’을 열어 주세요."; } };
        var manage = new Button { Text = "등록 캐릭터 관리", Location = new Point(180, 116), Size = new Size(166, 30) };
        lobby.Controls.Add(manage);
        manage.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("https://widget-studio.example/manage") { UseShellExecute = true }); } catch { note.Text = "웹 사무실에서 등록 캐릭터 관리를 열어 주세요."; } };
        // The first load of catalog and backdrops waits until the form is shown; then the catalog
        // is polled every 5 s.
        Shown += (s, e) => { RefreshCatalog(); RefreshBackdrops(); catalogTimer.Start(); };
        // Reactivating the window also polls the catalog; RefreshCatalog's readingCatalog flag
        // stops overlapping fetches.
        Activated += (s, e) => RefreshCatalog();
        catalogTimer.Tick += (s, e) => RefreshCatalog();
        // roomImage backs the "office" entry and the transparent entry is null, so both are
        // skipped in the loop and roomImage is disposed once at the end.
        FormClosed += (s, e) => { catalogTimer.Dispose(); effectAtlas.Dispose(); netAtlas.Dispose(); foreach (var clip in customArt.Values) clip.Dispose(); foreach (var image in backdrops.Values) if (image != null && image != roomImage) image.Dispose(); roomImage.Dispose(); };
        enter = new Button { Location = new Point(18, 154), Size = new Size(328, 40), Text = "위젯으로 입장", BackColor = Color.FromArgb(38, 86, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        note = new Label { Location = new Point(18, 206), Size = new Size(328, 48), Text = "방향키 드리블 · S 패스 · D 길게 눌러 슛 · 7 파이어볼 · 8 쉴드 · Enter 채팅" };
        lobby.Controls.AddRange(new Control[] { nickname, pet, enter, note });
        enter.Click += async (s, e) => await Join();
        Controls.Add(chatBar);
        chatBar.Controls.Add(chat);
        chat.Font = new Font("Malgun Gothic", 9, FontStyle.Regular);
        chatBar.Padding = new Padding(5, 2, 5, 2);
        SizeChanged += (s, e) => LayoutChat();
        chat.TextChanged += (s, e) => LayoutChat();
        chat.SubmitRequested += SendChat;
        menu.Items.Add("모두에게 말하기 (Enter)", null, (s, e) => OpenChat());
        var effects = new ToolStripMenuItem("숫자키 효과");
        // number is a fresh local each iteration, so every menu lambda keeps its own effect number
        // instead of sharing the loop variable.
        for (var index = 0; index < effectNames.Length; index++) {
            int number = index + 1;
            effects.DropDownItems.Add(number + "  " + effectNames[index], null, (s, e) => StartEffect(number));
        }
        menu.Items.Add(effects);
        SetupPetList(); menu.Items.Add(changePetMenu);
        menu.Items.Add(backdropMenu);
        menu.Items.Add(goalDisplay);
        resizeBorder.CheckedChanged += (s, e) => Invalidate(); menu.Items.Add(resizeBorder);
        // Refreshes when only the two built-in backdrops exist or the last read is over a minute
        // old.
        menu.Opening += (s, e) => { if (backdrops.Count <= 2 || clock.ElapsedMilliseconds - lastBackdropRead > 60000) RefreshBackdrops(); };
        flipFacing.Click += (s, e) => ReverseFacing();
        menu.Items.Add(flipFacing);
        menu.Items.Add("방에서 나가기", null, async (s, e) => await LeaveRoom(false));
        menu.Items.Add("위젯 종료", null, (s, e) => Close());
        timer.Tick += (s, e) => UpdateWorld();
        // Clearing held keys on deactivation stops a key released in another window from leaving
        // the animal walking.
        Deactivate += (s, e) => ClearInput();
        menu.Opening += (s, e) => ClearInput();
        // Only arrow keys are tracked here, and only in the room with the chat closed. S, D,
        // digits and Enter are taken earlier in ProcessCmdKey.
        KeyDown += (s, e) => { if (me != null && !chat.Visible && IsMovement(e.KeyCode)) { held.Add(e.KeyCode); e.SuppressKeyPress = true; } };
        // Releasing D while a charge is running fires the charged shot.
        KeyUp += (s, e) => { held.Remove(e.KeyCode); if (e.KeyCode == Keys.D && charging >= 0) Kick(true); };
        MouseDown += BeginDrag; MouseMove += MoveDrag;
        MouseUp += (s, e) => { if (e.Button == MouseButtons.Left) Capture = false; };
        // Losing capture for any reason ends the drag, so MoveDrag falls back to cursor feedback.
        MouseCaptureChanged += (s, e) => { if (!Capture) dragOrigin = null; };
        MouseLeave += (s, e) => { if (!Capture) Cursor = Cursors.Default; };
        // Manual placement is needed because Place sets Location explicitly.
        StartPosition = FormStartPosition.Manual;
        ShowLobby();
    }
    /// <summary>
    /// Fits the chat box to its text and places it over the local animal in client pixels. Logical
    /// x converts as x·W/480, and y as (y − 94 − 24)·H/170, where 94 is the backdrop crop and 24
    /// the sprite height. The box is 68 px to 166 px wide and one to four lines tall. If it would
    /// cross the top edge, it moves beside the pet instead of centring above it.
    /// </summary>
    private void LayoutChat() {
        if (me == null || !chatBar.Visible) return;
        var width = Math.Min(166, ClientSize.Width - 4);
        var measured = TextRenderer.MeasureText(chat.Text, chat.Font).Width;
        var actual = Math.Min(width, Math.Max(68, measured + 18));
        var textWidth = actual - 12;
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        var textSize = TextRenderer.MeasureText(chat.Text + " ", chat.Font, new Size(textWidth, 2000), flags).Height;
        var height = Math.Min(ClientSize.Height - 6, Math.Min(4 * chat.Font.Height, Math.Max(chat.Font.Height, textSize)) + 8);
        // Example at 384×136 with me at (240,150): px = 192 and py = round((150 − 118)·0.8) = 26;
        // a 25 px box gives preferred = −4, and since px is not below 192 the box goes to the left
        // at 192 − width − 10.
        var px = (int)Math.Round(me.x * ClientSize.Width / 480.0);
        var py = (int)Math.Round((me.y - 94 - 24) * ClientSize.Height / 170.0);
        var preferred = py - height - 5;
        var preferredX = preferred < 1 ? (px < ClientSize.Width / 2 ? px + 10 : px - actual - 10) : px - actual / 2;
        var x = Math.Max(2, Math.Min(ClientSize.Width - actual - 2, preferredX));
        chatBar.SetBounds(x, Math.Max(1, py - height - 5), actual, height);
        chat.SetBounds(5, 2, textWidth, height - 5);
        // Keeps the tail at least 6 px inside the box ends while pointing as close to the pet as
        // it can.
        bubbleTipX = Math.Max(x + 6, Math.Min(x + actual - 6, px));
        Invalidate();
    }
    private void OpenChat() {
        if (me == null || chat.Visible) return;
        // Drops held keys so an arrow pressed before opening chat does not keep the animal
        // walking.
        ClearInput();
        chat.Text = "";
        chatBar.Show();
        chatBar.BringToFront();
        LayoutChat();
        ActiveControl = chat;
        chat.Focus();
    }
    /// <summary>
    /// Returns focus to the form so arrow keys reach KeyDown again.
    /// </summary>
    private void CloseChat() { chatBar.Hide(); chat.Text = ""; ClearInput(); Invalidate(); Focus(); }
    /// <summary>
    /// Handles game keys before any control sees them. Bit 30 of the key message's lParam is set on
    /// auto-repeat, so each action fires only on the first press while the key is still consumed.
    /// keyData carries modifier bits, so combinations such as Shift+S do not match.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (me == null) return base.ProcessCmdKey(ref msg, keyData);
        if (!chat.Visible) {
            if (keyData == Keys.S || keyData == Keys.D) {
                // S passes at once; D only records the press time, and the shot goes out from
                // KeyUp.
                if ((msg.LParam.ToInt64() & 0x40000000) == 0) { if (keyData == Keys.S) Kick(false); else charging = clock.ElapsedMilliseconds; }
                return true;
            }
            var number = (int)keyData - (int)Keys.D0;
            // Falls back to the numeric keypad when the top-row offset is outside 1–8.
            if (number < 1 || number > 8) number = (int)keyData - (int)Keys.NumPad0;
            if (number >= 1 && number <= 8) {
                if ((msg.LParam.ToInt64() & 0x40000000) == 0) StartEffect(number);
                return true;
            }
        }
        if (keyData == Keys.Return) { if ((msg.LParam.ToInt64() & 0x40000000) == 0) { if (chat.Visible) SendChat(); else OpenChat(); } return true; }
        // Escape is ignored while chat.IsComposing is set.
        if (keyData == Keys.Escape && chat.Visible && !chat.IsComposing) { CloseChat(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    private void StartEffect(int kind) {
        if (me == null || chat.Visible) return;
        if (kind == 8) { RaiseShield(); return; }
        if (kind == 7) { Fire(); return; }
        // Bumping effectSeq and forcing a sync gets the effect sent through PendingEffect; the
        // trail is reset for the afterimage effect.
        me.effect = kind; me.effectSeq++; me.effectDir = travelDir;
        me.EffectStart = clock.ElapsedMilliseconds; me.Trail.Clear(); next = 0; Invalidate();
    }
    /// <summary>
    /// Resends the local effect with every sync until the server echoes its seq or 6·4·80 = 1920 ms
    /// pass, which also matches PaintPet's 32 frames of 60 ms. The age lets receivers line up the
    /// start. Example: unacknowledged after 500 ms, it sends age 500.
    /// </summary>
    private object PendingEffect(Animal actor) {
        var age = clock.ElapsedMilliseconds - actor.EffectStart;
        return actor.effectSeq == acknowledgedEffect || age >= 6 * 4 * 80 ? null
            : new { kind = actor.effect, seq = actor.effectSeq, dir = actor.effectDir, age };
    }
    private async void SendChat() {
        if (sending || me == null) return;
        var text = chat.Text;
        // Line breaks collapse to single spaces; text that is blank after trimming just closes the
        // bar.
        var clean = System.Text.RegularExpressions.Regex.Replace(text, "[\\r\\n]+", " ").Trim();
        if (clean.Length == 0) { CloseChat(); return; }
        // The captured actor lets the reply be ignored if the user left or rejoined while the post
        // was in flight.
        var actor = me;
        sending = true; chat.ReadOnly = true;
        try {
            await Office.Call<object>(new { action = "chat", token = actor.token, message = clean });
            if (actor == me) { next = 0; if (chat.Text == text) CloseChat(); }
        }
        catch {
            if (actor == me) {
                MessageBox.Show(this, "전송하지 못했어요. Enter로 다시 시도해 주세요.");
                chat.Focus();
            }
        } finally { sending = false; chat.ReadOnly = false; }
    }
    /// <summary>
    /// Returns -1 within 7 px of the start, 1 within 7 px of the end, else 0. Example on width 384:
    /// 3 → -1, 380 → 1, 200 → 0.
    /// </summary>
    private static int Edge(int position, int length) => position < 7 ? -1 : (position >= length - 7 ? 1 : 0);
    private void BeginDrag(object sender, MouseEventArgs e) {
        if (me == null || e.Button != MouseButtons.Left) return;
        // Focus is taken first so arrow keys keep working after a click on the widget.
        Focus();
        dragX = Edge(e.X, ClientSize.Width);
        dragY = Edge(e.Y, ClientSize.Height);
        originalBounds = Bounds;
        dragOrigin = PointToScreen(e.Location);
        Capture = true;
    }
    /// <summary>
    /// Moves the rectangle when no edge is held; otherwise resizes it, keeping the 480:170 ratio.
    /// Vertical motion is scaled by 480/170 into width units, and the larger of the two drives the
    /// new width, never below 192. Example: 384×136 at left 1000, left edge dragged by −50 gives
    /// width 434, height 154 and left 1384 − 434 = 950.
    /// </summary>
    private static Rectangle DragBounds(Rectangle start, int edgeX, int edgeY, int dx, int dy) {
        if (edgeX == 0 && edgeY == 0) { start.Offset(dx, dy); return start; }
        var alongX = dx * edgeX;
        var alongY = dy * edgeY * (480.0 / 170);
        var along = Math.Abs(alongX) >= Math.Abs(alongY) ? alongX : alongY;
        var width = Math.Max(192, (int)Math.Round(start.Width + along));
        var height = (int)Math.Round(width / (480.0 / 170));
        // A left or top drag anchors the opposite edge, so the window grows toward the cursor.
        var left = edgeX < 0 ? start.Right - width : start.Left;
        var top = edgeY < 0 ? start.Bottom - height : start.Top;
        return new Rectangle(left, top, width, height);
    }
    private void MoveDrag(object sender, MouseEventArgs e) {
        if (me == null) return;
        if (dragOrigin.HasValue && Capture) {
            var p = PointToScreen(e.Location);
            // Always computed from the bounds at mouse-down, so rounding does not accumulate
            // across moves.
            Bounds = DragBounds(originalBounds, dragX, dragY, p.X - dragOrigin.Value.X, p.Y - dragOrigin.Value.Y);
            Invalidate(); return;
        }
        var x = Edge(e.X, ClientSize.Width); var y = Edge(e.Y, ClientSize.Height);
        // Hover feedback: matching signs (top-left or bottom-right) take the NWSE cursor, mixed
        // corners NESW, and single edges take horizontal or vertical arrows.
        Cursor = x != 0 && y != 0 ? (x == y ? Cursors.SizeNWSE : Cursors.SizeNESW) : x != 0 ? Cursors.SizeWE : y != 0 ? Cursors.SizeNS : Cursors.Default;
    }
    private Label AddLabel(string text, int x, int y, int w, int h) {
        var label = new Label { Text = text }; label.SetBounds(x, y, w, h); lobby.Controls.Add(label); return label;
    }
    private void Place() {
        // Docks the window 12 px inside the bottom-right corner of the working area of the screen
        // holding the cursor.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
    }
    private void ShowLobby() {
        // me is null on every path here, so DesktopMode is false and the lobby is never
        // transparent.
        UpdateBackdrop();
        chatBar.Hide(); chat.Text = ""; Capture = false; Cursor = Cursors.Default;
        timer.Stop(); ClearInput(); TopMost = false; FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(366, 260); ContextMenuStrip = null;
        lobby.Show(); AcceptButton = enter; Place(); nickname.Focus();
    }
    /// <summary>
    /// enter.Enabled doubles as the guard against a second join while one is pending. An
    /// ArgumentException's message is shown as-is; any other failure shows a generic connection
    /// hint.
    /// </summary>
    private async Task Join() {
        if (!enter.Enabled) return;
        var name = nickname.Text.Trim();
        if (name.Length == 0) { note.Text = "닉네임을 입력해 주세요."; nickname.Focus(); return; }
        enter.Enabled = false;
        var species = petIds[pet.SelectedIndex];
        try {
            note.Text = "방에 연결하는 중…";
            var welcome = await Office.Call<Welcome>(new { action = "join", name, pet = species, face = FacingSign(species) });
            // The form may have closed during the await, so nothing is touched after disposal.
            if (IsDisposed) return;
            // Clears all per-session game state before me is set, so nothing from a previous room
            // carries over.
            roomBall = null; pendingKick = null; guards.Clear(); shieldPending = false;
            fires = new FireShot[0]; firing = false; fireTime = -5000; push = 0; lastPush = 0; acknowledgedEffect = 0; travelDir = 1; requestedPet = null;
            me = welcome; me.name = name; me.pet = species; me.face = FacingSign(species); flipFacing.Checked = me.face < 0; peers.Clear(); error = "";
            AcceptButton = null; lobby.Hide(); FormBorderStyle = FormBorderStyle.None;
            // 384×136 is the 480×170 logical field at 0.8 scale.
            ClientSize = new Size(384, 136); TopMost = true; ContextMenuStrip = menu;
            UpdateBackdrop();
            Place(); Activate(); Focus();
            // Resetting tick keeps the first dt small, and next = 0 makes the first Sync run on
            // the first tick.
            tick = clock.ElapsedMilliseconds; next = 0; timer.Start(); Invalidate();
        }
        catch (ArgumentException e) { note.Text = e.Message; }
        catch { note.Text = "방에 연결하지 못했어요. 인터넷 연결을 확인해 주세요."; }
        finally { if (!IsDisposed) enter.Enabled = true; }
    }
    private async Task LeaveRoom(bool closing) {
        if (leaving) return;
        leaving = true;
        // me is cleared before the await, so ticks, Sync continuations and OnFormClosing all treat
        // the session as over right away.
        var old = me; me = null; timer.Stop(); ClearInput();
        // A failed leave request is ignored; the widget returns to the lobby or closes either way.
        try { if (old != null) await Office.Call<object>(new { action = "leave", token = old.token }); } catch { }
        leaving = false;
        if (IsDisposed) return;
        // When closing, Close re-enters OnFormClosing, which now lets it through because me is
        // null.
        if (closing) Close(); else { note.Text = "방향키 드리블 · S 패스 · D 길게 눌러 슛 · 7 파이어볼 · 8 쉴드 · Enter 채팅"; ShowLobby(); }
    }
    /// <summary>
    /// The first close while in a room is cancelled before the await so the leave request can be
    /// sent; LeaveRoom then closes again.
    /// </summary>
    protected override async void OnFormClosing(FormClosingEventArgs e) {
        base.OnFormClosing(e);
        if (me == null || leaving) return;
        e.Cancel = true;
        await LeaveRoom(true);
    }
    private static bool IsMovement(Keys k) => new[] { Keys.Left, Keys.Right, Keys.Up, Keys.Down }.Contains(k);
    private void UpdateWorld() {
        if (me == null) return;
        var now = clock.ElapsedMilliseconds;
        // dt is capped at 60 ms so a stalled timer cannot make the animal jump.
        var dt = Math.Min(0.06, (now - tick) / 1000.0);
        tick = now;
        var h = Horizontal; var v = Vertical;
        walking = h != 0 || v != 0;
        if (walking) {
            // Speed is 72 units per second, divided by the input length so a diagonal is no
            // faster: with both keys held each axis moves 72/√2 per second.
            var speed = 72 * dt / Math.Sqrt(h * h + v * v);
            me.x = Math.Min(465, Math.Max(15, me.x + h * speed));
            me.y = Math.Min(251, Math.Max(132, me.y + v * speed));
            // Facing is the travel direction times the species' saved facing sign.
            if (h != 0) { travelDir = h; me.face = h * FacingSign(me.pet); }
        }
        foreach (var actor in peers.Values) actor.Advance(dt);
        if (Math.Abs(push) > 0.1) {
            // Eases knockback out: each tick applies push·min(1, 18·dt) and keeps the rest.
            // Example: push 18 at dt 0.03 moves 9.72, leaving 8.28. It stops once the remainder is
            // 0.1 or less.
            var step = push * Math.Min(1, dt * 18);
            me.x = Math.Max(15, Math.Min(465, me.x + step));
            push -= step;
        }
        if (!busy && now >= next) {
            // Syncs every 90 ms while anything is moving or someone holds the ball, otherwise
            // every 350 ms.
            next = now + (walking || peers.Count > 0 || firing || roomBall?.owner != null ? 90 : 350);
            Sync();
        }
        Invalidate();
    }
    /// <summary>
    /// Values are captured before the await so changes made during the request can be told apart
    /// from what was actually sent.
    /// </summary>
    private async void Sync() {
        busy = true;
        var actor = me;
        var desired = requestedPet;
        var localKick = pendingKick;
        var sentShield = shieldPending;
        var requestStarted = clock.ElapsedMilliseconds;
        try {
            var response = await Office.Call<Snapshot>(new { action = "sync", ballVersion = 2, changePet = desired, play = localKick?.Command, fire = firing, shield = sentShield,
                dir = travelDir, mx = Horizontal, my = Vertical, catalogVersion = 1, petCount = art.patterns.Length,
                token = actor.token, fx = PendingEffect(actor), x = actor.x, y = actor.y, face = actor.face });
            if (me != actor) return;
            var now = clock.ElapsedMilliseconds;
            // Estimates the server's snapshot time as now minus half the round trip, capped at 150
            // ms. Example: 200 ms round trip → now − 100; 400 ms → now − 150.
            var responseTime = now - Math.Min(150, (now - requestStarted) / 2);
            // Ball, fireballs and shields are only merged when the snapshot includes a ball.
            if (response.ball != null) {
                roomBall = response.ball; roomBall.Start = responseTime - roomBall.age;
                // Only the kick that was sent is cleared; a newer one made during the request
                // stays pending.
                if (localKick == pendingKick) pendingKick = null;
                ReceiveFire(response.fires, responseTime);
                ReceiveShields(response.shields, responseTime, sentShield);
            }
            var present = new HashSet<string>();
            foreach (var peer in response.peers) {
                var chatUntil = clock.ElapsedMilliseconds + peer.chatMs;
                if (peer.id == actor.id) {
                    // The server's copy of the local animal confirms the effect seq and pet, and
                    // the pet is taken only if no newer change was requested meanwhile.
                    acknowledgedEffect = peer.effectSeq;
                    if (requestedPet == desired) { requestedPet = null; if (actor.pet != peer.pet) ApplyPet(peer.pet); }
                    actor.message = peer.message; actor.ChatUntil = chatUntil; continue;
                }
                present.Add(peer.id);
                // A custom species not yet in customArt triggers a catalog fetch so its art can
                // arrive.
                if (peer.pet >= 10 && !customArt.ContainsKey(peer.pet)) RefreshCatalog();
                if (peers.TryGetValue(peer.id, out var existing)) existing.Receive(peer); else peers.Add(peer.id, new RemoteAnimal(peer));
                var remote = peers[peer.id];
                if (remote.effectSeq != peer.effectSeq) {
                    remote.effectSeq = peer.effectSeq; remote.effect = peer.effect; remote.effectDir = peer.effectDir;
                    // The effect window is 1920 ms, so this start makes the effect finish effectMs
                    // from now.
                    remote.EffectStart = clock.ElapsedMilliseconds + peer.effectMs - 6 * 4 * 80; remote.Trail.Clear();
                }
                remote.message = peer.message;
                remote.ChatUntil = chatUntil;
            }
            // Peers absent from this snapshot are dropped.
            foreach (var id in peers.Keys.Where(id => !present.Contains(id)).ToArray()) peers.Remove(id);
            error = "";
        }
        catch (InvalidOperationException e) { if (me == actor) { me = null; ShowLobby(); note.Text = e.Message; } }
        catch { if (me == actor) error = "연결 재시도 중"; }
        finally { busy = false; }
    }
    private void Sprite(Graphics g, Animal actor, int x, int y, int face, int bob, int alpha) {
        // Custom art is scaled so its longer side is 24 logical units and anchored bottom-centre
        // at the feet. Example: a 48×32 frame draws as 24×16.
        if (customArt.TryGetValue(actor.pet, out var clip)) {
            var frame = clip.At(clock.ElapsedMilliseconds);
            var state = g.Save();
            // Custom frames are drawn as stored when face is negative and mirrored when positive.
            g.TranslateTransform(x, y - bob); g.ScaleTransform(face < 0 ? 1 : -1, 1);
            if (clip.Original) g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var scale = 24f / Math.Max(frame.Width, frame.Height);
            var width = Math.Max(1, (int)Math.Round(frame.Width * scale)); var height = Math.Max(1, (int)Math.Round(frame.Height * scale));
            var target = new Rectangle(-width / 2, -height, width, height);
            if (alpha == 255) g.DrawImage(frame, target, 0, 0, frame.Width, frame.Height, GraphicsUnit.Pixel);
            else using (var attributes = new ImageAttributes()) {
                // Below full opacity, Matrix33 scales each pixel's alpha by alpha/255.
                var matrix = new ColorMatrix(); matrix.Matrix33 = alpha / 255f; attributes.SetColorMatrix(matrix);
                g.DrawImage(frame, target, 0, 0, frame.Width, frame.Height, GraphicsUnit.Pixel, attributes);
            }
            g.Restore(state);
            return;
        }
        // An unknown built-in id falls back to species 0.
        var species = actor.pet >= 0 && actor.pet < art.patterns.Length ? actor.pet : 0;
        var pattern = art.patterns[species]; var palette = art.palettes[species];
        for (var row = 0; row < pattern.Length; row++) {
            for (var col = 0; col < pattern[row].Length; col++) {
                var ch = pattern[row][col];
                if (ch == '.') continue;
                // Mirrors columns around x: facing negative, column 0 starts 7 cells left of x;
                // facing positive, it lands 6 cells right.
                var screenCol = face < 0 ? col - 7 : 6 - col;
                // Cells are 1.7 units apart but filled 1.8 wide so no gaps show after scaling;
                // each pattern character selects a palette entry.
                using (var brush = new SolidBrush(Color.FromArgb(alpha, ColorTranslator.FromHtml(palette[ch - '0']))))
                    g.FillRectangle(brush, x + screenCol * 1.7f, y + (row - pattern.Length) * 1.7f - bob, 1.8f, 1.8f);
            }
        }
    }
    /// <summary>
    /// The atlas has two 44 px rows per effect (layer 0 behind the pet, layer 1 in front) and 88 px
    /// frames across. Example: effect 3, layer 1, frame 10 reads source (880, 220). Effect 5 is
    /// mirrored when its direction is negative.
    /// </summary>
    private void PaintLayer(Graphics g, Animal actor, int x, int y, int frame, int layer) {
        var state = g.Save(); g.TranslateTransform(x, y);
        if (actor.effect == 5 && actor.effectDir < 0) g.ScaleTransform(-1, 1);
        g.DrawImage(effectAtlas, new Rectangle(-34, -34, 88, 44), frame * 88, ((actor.effect - 1) * 2 + layer) * 44, 88, 44, GraphicsUnit.Pixel);
        g.Restore(state);
    }
    private void PaintPet(Graphics g, Animal actor, int x, int y, int bob) {
        var now = clock.ElapsedMilliseconds;
        const int frames = 32, frameMs = 60;
        var frame = (int)((now - actor.EffectStart) / frameMs);
        // Effects 1–6 run 32 frames of 60 ms; outside that window, or for other kinds, only the
        // plain sprite is drawn.
        if (actor.effect < 1 || actor.effect > 6 || frame < 0 || frame >= frames) { Sprite(g, actor, x, y, actor.face, bob, 255); return; }
        PaintLayer(g, actor, x, y, frame, 0);
        if (actor.effect == 3) {
            // Afterimages: poses older than 330 ms are dropped and a new one is stored at most
            // every 100 ms.
            var poses = actor.Trail; poses.RemoveAll(p => now - p.Time > 330);
            foreach (var pose in poses) {
                var age = now - pose.Time;
                // A ghost is drawn once it is 55 ms old and at least 2 units (Manhattan) from the
                // current spot; alpha fades from 40%. Example: age 100 gives 72.
                if (age >= 55 && (Math.Abs(x - pose.X) + Math.Abs(y - pose.Y)) >= 2)
                    Sprite(g, actor, pose.X, pose.Y, pose.Face, pose.Bob, (int)(255 * .4 * (1 - age / 350.0)));
            }
            if (poses.Count == 0 || now - poses[poses.Count - 1].Time >= 100) poses.Add(new EffectPose{X=x,Y=y,Time=now,Face=actor.face,Bob=bob});
        }
        var mask = g.Save(); var visibleTop = 0;
        if (actor.effect == 6) {
            // Sinks the sprite up to 26 units, ramping over the first and last 8 frames; the clip
            // hides whatever drops below the feet. Example: frame 4 → 13.
            visibleTop = (int)Math.Round(26.0 * Math.Min(1, Math.Min(frame / 8.0, (frames - frame) / 8.0)));
            g.SetClip(new Rectangle(x - 18, y - 34, 36, 34), CombineMode.Intersect);
        }
        Sprite(g, actor, x, y + visibleTop, actor.face, bob, 255); g.Restore(mask);
        PaintLayer(g, actor, x, y, frame, 1);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (me == null) return;
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor; e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        // All drawing below uses the 480×170 logical space.
        e.Graphics.ScaleTransform(ClientSize.Width / 480f, ClientSize.Height / 170f);
        var desktop = DesktopMode;
        if (desktop) {
            e.Graphics.Clear(ClearColor);
            if (resizeBorder.Checked) {
                // The border is drawn in client pixels so it hugs the real window edge at any
                // scale.
                var state = e.Graphics.Save(); e.Graphics.ResetTransform();
                ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.DarkSlateGray, ButtonBorderStyle.Solid);
                e.Graphics.Restore(state);
            }
        }
        else e.Graphics.DrawImage(backdrops.TryGetValue(backdropId, out var room) && room != null ? room : roomImage, new Rectangle(0, 0, 480, 170), 0, 94, 480, 170, GraphicsUnit.Pixel);
        // A pending local kick is shown in place of the server ball.
        var shown = pendingKick ?? roomBall;
        double rolled = 0;
        var now = clock.ElapsedMilliseconds;
        // Milliseconds since the ball hit a goal, or −1 with no goal; nets use explosion frames
        // 1–15 for 900 ms.
        var blast = shown?.goal == null ? -1 : now - shown.Start - shown.goal.hitMs;
        if (goalDisplay.Checked) for (int side = -1; side <= 1; side += 2) {
            int explosionFrame = blast >= 0 && blast < 900 && shown.goal.side == side ? 1 + (int)(blast / 60) : 0;
            var mirror = e.Graphics.Save();
            // The right net is the left art mirrored about x = 480, taken from the atlas's second
            // 80 px row.
            if (side == 1) { e.Graphics.TranslateTransform(480, 0); e.Graphics.ScaleTransform(-1, 1); }
            e.Graphics.DrawImage(netAtlas, new Rectangle(0, 55, 64, 80), explosionFrame * 64, side < 0 ? 0 : 80, 64, 80, GraphicsUnit.Pixel);
            e.Graphics.Restore(mirror);
        }
        // The ball disappears from 140 ms to 900 ms after a goal.
        if (blast >= 140 && blast < 900) shown = null;
        var point = shown == null ? PointF.Empty : shown.Position(clock.ElapsedMilliseconds, out rolled);
        // Sorting by y paints lower animals over higher ones.
        foreach (var actor in peers.Values.Cast<Animal>().Concat(new Animal[] { me }).OrderBy(p => p.y)) {
            var x = (int)Math.Round(actor.x); var y = (int)Math.Round(actor.y) - 94;
            if (!desktop) e.Graphics.FillRectangle(Brushes.DimGray, x - 9, y - 2, 18, 3);
            // Walking animals alternate bob 0 and 1 every 125 ms.
            var bob = (actor == me ? walking : ((RemoteAnimal)actor).Walking) ? (int)((tick / 125) % 2) : 0;
            PaintPet(e.Graphics, actor, x, y, bob);
            if (!desktop) {
                var width = e.Graphics.MeasureString(actor.name, tagFont).Width + 5;
                // Name tags are clamped inside the 480-wide field and no lower than 157, so the
                // 13-unit tag ends at 170.
                var left = Math.Min(480 - width, Math.Max(0, x - width / 2)); var top = Math.Min(157, y + 2);
                e.Graphics.FillRectangle(actor == me ? Brushes.DarkSlateGray : Brushes.DimGray, left, top, width, 13);
                e.Graphics.DrawString(actor.name, tagFont, Brushes.White, left + 2, top);
            }
        }
        DrawShields(e.Graphics, now);
        if (shown != null) {
            // A ball held by the local animal is drawn at Feet, rolled by the clock while walking
            // and still when standing.
            if (shown.owner == me.id) { point = Feet(); rolled = walking ? now / 11.0 : 0; }
            // A loose ball in flight gets five fading trail squares sampled 16 ms apart, coloured
            // by kind; samples from before the kick are skipped.
            if (shown.owner == null && now - shown.Start < shown.duration && blast < 0) for (int trail = 5; trail > 0; trail--) {
                if (now - shown.Start < trail * 16) continue;
                var old = shown.Position(now - trail * 16, out _);
                using (var brush = new SolidBrush(Color.FromArgb((6 - trail) * 28, shown.kind == "pass" ? Color.Aquamarine : shown.kind == "blast" ? Color.OrangeRed : Color.Gold)))
                    e.Graphics.FillRectangle(brush, (int)old.X - 2, (int)old.Y - 100, 5, 4);
            }
            RoomBall.Draw(e.Graphics, point, rolled);
        }
        SportsArt(e.Graphics, now);
        foreach (var actor in peers.Values.Cast<Animal>().Concat(new Animal[] { me })) {
            if (!string.IsNullOrEmpty(actor.message) && clock.ElapsedMilliseconds < actor.ChatUntil) {
                // The local bubble is skipped while the chat box is open, since the box stands in
                // its place.
                if (actor != me || !chatBar.Visible) {
                    var measured = e.Graphics.MeasureString(actor.message, tagFont, 126);
                    var width = (int)Math.Ceiling(measured.Width) + 8; var height = (int)Math.Ceiling(measured.Height) + 5;
                    var top = (int)actor.y - 94 - 25; var above = Math.Max(1, top - height - 4);
                    // Same placement rule as LayoutChat in logical units: centred above the head
                    // unless that crosses the top, then beside the animal toward the field's
                    // middle.
                    var preferred = top - height - 4 < 1 ? (actor.x < 240 ? (int)actor.x + 14 : (int)actor.x - width - 14) : (int)actor.x - width / 2;
                    var left = Math.Max(1, Math.Min(479 - width, preferred));
                    var tipX = Math.Max(left + 4, Math.Min(left + width - 4, (int)actor.x));
                    var tip = new[] { new Point(tipX - 4, above + height), new Point(tipX, above + height + 4), new Point(tipX + 4, above + height) };
                    e.Graphics.FillPolygon(Brushes.DimGray, tip);
                    e.Graphics.FillRectangle(Brushes.DimGray, left - 1, above - 1, width + 2, height + 2);
                    e.Graphics.FillRectangle(Brushes.Cornsilk, left, above, width, height);
                    e.Graphics.DrawString(actor.message, tagFont, Brushes.Black, new RectangleF(left + 4, above + 2, width - 6, height - 2));
                }
            }
        }
        if (chatBar.Visible) {
            // chatBar bounds and bubbleTipX are client pixels, so the transform is reset before
            // drawing the tail.
            var state = e.Graphics.Save(); e.Graphics.ResetTransform();
            var bottom = chatBar.Bottom - 1; var tip = bottom + 5;
            var points = new[] { new Point(bubbleTipX - 4, bottom), new Point(bubbleTipX, tip), new Point(bubbleTipX + 4, bottom) };
            e.Graphics.FillPolygon(Brushes.Cornsilk, points); e.Graphics.DrawLines(Pens.DimGray, points);
            e.Graphics.Restore(state);
        }
        if (error != "") { e.Graphics.FillRectangle(Brushes.DarkSlateGray, 0, 0, 95, 16); e.Graphics.DrawString(error, tagFont, Brushes.White, 2, 1); }
    }
    private void SetupPetList() {
        petList.Font = pet.Font; petList.DrawMode = DrawMode.OwnerDrawFixed;
        // Items are drawn by hand so the current pet gets a check mark; listedPets maps each row
        // to its species.
        petList.ItemHeight = petList.Font.Height + 6; petList.DrawItem += (s, e) => {
            if (e.Index < 0 || e.Index >= petList.Items.Count) return;
            e.DrawBackground();
            var bounds = Rectangle.Inflate(e.Bounds, -4, 0);
            var current = me != null && listedPets[e.Index] == me.pet ? "✓ " : "";
            TextRenderer.DrawText(e.Graphics, current + petList.Items[e.Index], e.Font, bounds, e.ForeColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
        petList.Size = new Size(Math.Max(176, petList.Font.Height * 11), petList.ItemHeight * 6);
        var host = new ToolStripControlHost(petList) { AutoSize = false, Size = petList.Size, Margin = new Padding(4) };
        var dropdown = new ToolStripDropDown { Padding = Padding.Empty }; dropdown.Items.Add(host); changePetMenu.DropDown = dropdown;
        dropdown.Opening += (s, e) => PopulatePets();
        // Focuses the list and scrolls so the selection sits on the third row where possible.
        dropdown.Opened += (s, e) => { petList.Focus(); petList.TopIndex = Math.Max(0, petList.SelectedIndex - 2); };
        petList.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ChooseListedPet(petList.IndexFromPoint(e.Location)); };
        petList.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ChooseListedPet(petList.SelectedIndex); } };
    }
    private void PopulatePets() {
        // The names come from pet.Items, which RefreshCatalog keeps parallel to petIds.
        listedPets = petIds.ToArray(); petList.BeginUpdate();
        try { petList.Items.Clear(); petList.Items.AddRange(pet.Items.Cast<object>().ToArray());
            petList.SelectedIndex = me == null ? -1 : Array.IndexOf(listedPets, me.pet); }
        finally { petList.EndUpdate(); }
    }
    private void ChooseListedPet(int index) {
        if (index < 0 || index >= listedPets.Length) return;
        // Both menus are closed and focus goes back to the form so movement keys work again.
        SwitchPet(listedPets[index]); changePetMenu.HideDropDown(); menu.Close(); Focus();
    }
    private void ApplyPet(int species) {
        // An unknown id selects combobox entry 0; next = 0 sends the change on the next tick.
        pet.SelectedIndex = Math.Max(0, petIds.IndexOf(species)); me.pet = species; me.face = travelDir * FacingSign(species); flipFacing.Checked = FacingSign(species) < 0; next = 0; Invalidate();
    }
    private void SwitchPet(int species) {
        if (me == null || !petIds.Contains(species)) return;
        // Sync sends requestedPet until a reply arrives with no newer request in between.
        requestedPet = species;
        ApplyPet(species);
    }
    private bool DesktopMode => me != null && backdropId == "transparent";
    private void UpdateBackdrop() {
        var desktop = DesktopMode;
        // The key colour is set only in the room with the transparent backdrop; elsewhere
        // transparency is turned off.
        TransparencyKey = desktop ? ClearColor : Color.Empty;
        BackColor = desktop ? ClearColor : LobbyColor;
        resizeBorder.Visible = desktop;
        // The resize border is offered only in desktop mode, and unchecked when leaving it.
        if (!desktop) resizeBorder.Checked = false;
        foreach (ToolStripMenuItem item in backdropMenu.DropDownItems) item.Checked = (string)item.Tag == backdropId;
        Invalidate();
    }
    private void AddBackdrop(string id, string label, Bitmap picture) {
        // Dictionary.Add throws on a repeated id, so RefreshBackdrops checks ContainsKey first.
        backdrops.Add(id, picture);
        var item = new ToolStripMenuItem(label) { Tag = id, Checked = id == backdropId };
        item.Click += (sender, args) => ChooseBackdrop(id); backdropMenu.DropDownItems.Add(item);
    }
    private async void RefreshBackdrops() {
        if (readingBackdrops || IsDisposed) return;
        readingBackdrops = true; lastBackdropRead = clock.ElapsedMilliseconds;
        try {
            var result = await Office.Call<BackgroundReply>(new { action = "backgrounds" });
            if (IsDisposed || result.items == null) return;
            // Only new ids with image data are added; the Base64 data is decoded and copied to a
            // bitmap that outlives the stream.
            foreach (var item in result.items) if (!backdrops.ContainsKey(item.id) && item.png != null) using (var stream = new MemoryStream(Convert.FromBase64String(item.png)))
                using (var raw = new Bitmap(stream)) AddBackdrop(item.id, item.name, new Bitmap(raw));
            // Updates menu checks and redraws, so a saved id that just loaded starts showing.
            UpdateBackdrop();
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        finally { readingBackdrops = false; }
    }
    private void ChooseBackdrop(string id) {
        if (!backdrops.ContainsKey(id)) return;
        backdropId = id; UpdateBackdrop();
        try { Directory.CreateDirectory(Path.GetDirectoryName(BackdropPath)); File.WriteAllText(BackdropPath, id); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Pages through custom pets newer than catalogAfter and removals newer than removedAfter. Each
    /// addition goes into customArt, petIds and pet.Items together so their indices stay aligned.
    /// </summary>
    private async void RefreshCatalog() {
        if (readingCatalog || IsDisposed) return;
        readingCatalog = true;
        try {
            CatalogPage page; RemovedPet[] removedPets;
            do {
                page = await Office.Call<CatalogPage>(new { action = "catalog", animationVersion = 1, after = catalogAfter, removedAfter });
                if (IsDisposed || page == null || page.items == null) return;
                foreach (var definition in page.items) {
                    // An id not above catalogAfter ends the whole refresh; the finally block still
                    // resets the flag.
                    if (definition.id <= catalogAfter) return;
                    PetClip clip;
                    // Art built from the original image falls back to the definition's own data on
                    // ArgumentException; if the form closed during the download, the clip is
                    // disposed.
                    if (definition.hasOriginal != 0) { try { clip = new PetClip(await Office.Original(definition.id)); }
                        catch (ArgumentException) { clip = new PetClip(definition); } if (IsDisposed) { clip.Dispose(); return; } }
                    else clip = new PetClip(definition);
                    customArt.Add(definition.id, clip); petIds.Add(definition.id); pet.Items.Add(definition.name); catalogAfter = definition.id;
                }
                removedPets = page.removed ?? new RemovedPet[0];
                foreach (var removed in removedPets) {
                    var index = petIds.IndexOf(removed.pet);
                    // Only custom entries (index 10 and up) are removed; a removed selection falls
                    // back to entry 0.
                    if (index >= 10) {
                        if (pet.SelectedIndex == index) pet.SelectedIndex = 0;
                        petIds.RemoveAt(index); pet.Items.RemoveAt(index); customArt[removed.pet].Dispose(); customArt.Remove(removed.pet);
                    }
                    // removedAfter advances for every removal, including ids this client never
                    // had.
                    removedAfter = removed.revision;
                }
            } while (page.items.Length >= 8 || removedPets.Length >= 64);
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        finally { readingCatalog = false; }
    }
    private static string FacingPath(int species) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PocketOffice", "facing", species + ".txt");
    private int FacingSign(int species) {
        if (facingSigns.TryGetValue(species, out var sign)) return sign;
        // Defaults to 1; only a file holding exactly "-1" flips it. The result is cached even
        // after a read failure.
        sign = 1;
        try { if (File.Exists(FacingPath(species)) && File.ReadAllText(FacingPath(species)) == "-1") sign = -1; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        facingSigns[species] = sign;
        return sign;
    }
    private void ReverseFacing() {
        if (me == null) return;
        // Flips both the stored sign and the current facing, then forces a sync and saves the new
        // sign.
        var value = -FacingSign(me.pet); facingSigns[me.pet] = value; me.face = -me.face; flipFacing.Checked = value < 0;
        next = 0; Invalidate();
        try { var path = FacingPath(me.pet); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, value.ToString()); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Each axis yields -1, 0 or 1; opposite keys cancel out.
    /// </summary>
    private int Horizontal => (held.Contains(Keys.Right) ? 1 : 0) - (held.Contains(Keys.Left) ? 1 : 0);
    private int Vertical => (held.Contains(Keys.Down) ? 1 : 0) - (held.Contains(Keys.Up) ? 1 : 0);
    /// <summary>
    /// Falls back to travelDir when no arrow is held, so a standing kick still has a direction.
    /// </summary>
    private int AimX => Horizontal == 0 && Vertical == 0 ? travelDir : Horizontal;
    /// <summary>
    /// Dropping charging cancels a held shot without firing it.
    /// </summary>
    private void ClearInput() { held.Clear(); charging = -1; }
    private void RaiseShield() {
        var now = clock.ElapsedMilliseconds;
        // A new shield is refused within 5 s of the last; the local entry is drawn at once and
        // sent on the next sync.
        if (guards.TryGetValue(me.id, out var existing) && now - existing.Start < 5000) return;
        guards[me.id] = new ShieldState { Start = now, dir = travelDir };
        shieldPending = true; next = 0; Invalidate();
    }
    private void ReceiveShields(ShieldState[] list, long time, bool sent) {
        // A request that carried the flag clears pending status; server entries then replace local
        // ones. The exception is the local shield while a newer raise is still pending. Start is
        // rebased by age onto the local clock.
        if (sent) shieldPending = false;
        if (list == null) return;
        foreach (var shield in list) if (shield.id != me.id || !shieldPending) { shield.Start = time - shield.age; guards[shield.id] = shield; }
    }
    private void DrawShields(Graphics g, long now) {
        if (guards.Count == 0) return;
        foreach (var pair in guards.ToArray()) {
            var age = now - pair.Value.Start; var mine = pair.Key == me.id;
            // Entries expire after 5 s or when their owner leaves the room.
            if (age >= 5000 || (!mine && !peers.ContainsKey(pair.Key))) { guards.Remove(pair.Key); continue; }
            var actor = mine ? (Animal)me : peers[pair.Key]; var x = (int)Math.Round(actor.x); var y = (int)Math.Round(actor.y) - 104;
            // Own shield cooldown bar, 13 units wide, fills over 5 s.
            if (mine) { g.FillRectangle(Brushes.MidnightBlue, x - 6, y - 19, 13, 2); g.FillRectangle(Brushes.Aqua, x - 6, y - 19, (int)(age * 13 / 5000), 2); }
            // The wing shows only for the first 2 s.
            if (age >= 2000) continue;
            // A shot this shield blocked switches it to highlight colours for 210 ms after impact.
            var hit = fires.FirstOrDefault(f => f.blocked == pair.Key && now - f.Start >= f.hitAge && now - f.Start - f.hitAge < 210);
            // Fades in from 70% within about 84 ms and out over the last 130 ms. Example: age 1950
            // → 0.385.
            var opacity = (float)Math.Min(1, Math.Min(.7 + age / 280.0, (2000 - age) / 130.0));
            var dir = mine ? travelDir : pair.Value.dir; if (dir == 0) continue;
            // Placed 16 units in front along its direction and mirrored by it, with size scaled by
            // opacity.
            var state = g.Save(); g.TranslateTransform(x + dir * 16, y - 5); g.ScaleTransform(dir * opacity, opacity);
            var wing = new[] { new Point(-4, -15), new Point(4, -12), new Point(7, -7), new Point(7, 6), new Point(4, 11), new Point(-4, 16), new Point(-4, 11), new Point(-1, 6), new Point(-1, -6), new Point(-4, -11) };
            g.FillPolygon(hit == null ? Brushes.RoyalBlue : Brushes.LemonChiffon, wing);
            using (var outline = new Pen(Color.MidnightBlue, 2)) g.DrawPolygon(outline, wing); g.DrawPolygon(hit == null ? Pens.LightCyan : Pens.White, wing);
            g.FillRectangle(hit == null ? Brushes.Aqua : Brushes.White, 4, -8, 2, 16);
            for (var side = -1; side <= 1; side += 2) { g.FillRectangle(Brushes.Gold, -4, side * 13 - 1, 6, 2); g.FillRectangle(Brushes.LemonChiffon, 1, side * 11 - 1, 4, 2); }
            g.FillRectangle(Brushes.MidnightBlue, -2, -2, 7, 5); g.FillRectangle(Brushes.MidnightBlue, 0, -4, 3, 9);
            g.FillRectangle(Brushes.Gold, -1, -1, 5, 3); g.FillRectangle(Brushes.Gold, 0, -3, 3, 7);
            g.FillRectangle(Brushes.White, 1, -1, 1, 3);
            if (hit != null) { g.FillRectangle(Brushes.LightYellow, 8, -10, 2, 20); g.FillRectangle(Brushes.Gold, 11, -6, 2, 12); }
            g.Restore(state);
        }
    }
    private void Fire() {
        var now = clock.ElapsedMilliseconds;
        // 3 s cooldown. The shot is added locally so it draws at once, and firing sends it on the
        // next sync.
        if (now - fireTime < 3000) return;
        fireTime = now; firing = true; next = 0;
        fires = fires.Concat(new[] { new FireShot { source = me.id, x = me.x, y = me.y, dir = travelDir, Start = now } }).ToArray();
    }
    private void ReceiveFire(FireShot[] shots, long time) {
        // While the local shot is unconfirmed, server lists lacking it are ignored so the preview
        // is not wiped.
        if (shots == null || firing && !shots.Any(f => f.source == me.id)) return;
        fires = shots; firing = false;
        foreach (var shot in shots) {
            shot.Start = time - shot.age;
            // Knockback applies once per hit value: 18 units in the shot's direction.
            if (shot.victim == me.id && shot.hit > lastPush) { lastPush = shot.hit; push = 18 * shot.dir; next = 0; }
        }
    }
    /// <summary>
    /// Ball spot 11 units ahead in the aim and 10 along vertical input, normalised and kept in the
    /// field. Example: aim right at x 100 → x 111.
    /// </summary>
    private PointF Feet() {
        var len = Math.Max(1, Math.Sqrt(AimX * AimX + Vertical * Vertical));
        return new PointF((float)Math.Max(28, Math.Min(452, me.x + 11 * AimX / len)), (float)Math.Max(144, Math.Min(239, me.y + 10 * Vertical / len)));
    }
    private void Kick(bool shoot) {
        var now = clock.ElapsedMilliseconds;
        // Charge grows linearly to 1 over 850 ms. Example: 425 ms → 0.5, range 190, duration 860
        // ms.
        var charge = shoot ? Math.Min(1.0, (now - charging) / 850.0) : 0;
        // The charge ends before the checks, so a refused kick does not keep charging.
        charging = -1;
        if (me == null || chat.Visible || roomBall == null || pendingKick != null) return;
        var ball = roomBall.owner == me.id ? Feet() : roomBall.Position(now, out _);
        // The ball must be within 17 units (17² = 289).
        if (Math.Pow(ball.X - me.x, 2) + Math.Pow(ball.Y - me.y, 2) > 289) return;
        double dx = AimX;
        double dy = Vertical;
        var range = shoot ? 115 + 150 * charge : 69;
        var duration = shoot ? 740 + 240 * charge : 520;
        if (!shoot) {
            var best = double.MaxValue;
            foreach (var peer in peers.Values) {
                var px = peer.x - ball.X; var py = peer.y - ball.Y;
                var distance = Math.Sqrt(px * px + py * py);
                var alignment = (px * AimX + py * Vertical) / (distance * Math.Sqrt(AimX * AimX + Vertical * Vertical));
                // Passes snap to the peer with the lowest distance + 150·(1 − cosine), 8–118 units
                // from the ball and within cosine 0.82. Example: 60 units dead ahead → range 64,
                // duration 500 ms.
                if (distance > 8 && distance <= 118 && alignment > .82 && distance + 150 * (1 - alignment) < best) {
                    best = distance + 150 * (1 - alignment); dx = px; dy = py; range = distance + 4; duration = 320 + distance * 3;
                }
            }
        }
        // The prediction is drawn at once; Command is what Sync sends as play, numbered by
        // playSeq.
        pendingKick = new RoomBall { x = ball.X, y = ball.Y, dx = dx, dy = dy, Start = now, range = range, duration = duration, kind = shoot ? "shot" : "pass",
            Command = new { kind = shoot ? "shot" : "pass", power = charge, dx = AimX, dy = Vertical, seq = ++playSeq } };
        next = 0;
    }
    private void SportsArt(Graphics g, long now) {
        // Fireball cooldown bar over the head, filling across 3 s.
        if (now - fireTime < 3000) { var x = (int)me.x - 6; var y = Math.Max(1, (int)me.y - 120); g.FillRectangle(Brushes.Maroon, x, y, 13, 2); g.FillRectangle(Brushes.Orange, x, y, (int)((now - fireTime) * 13 / 3000), 2); }
        if (charging >= 0) {
            var charge = (float)Math.Min(1, (now - charging) / 850.0); var x = (int)me.x - 13; var y = Math.Max(2, (int)me.y - 127);
            g.FillRectangle(Brushes.MidnightBlue, x, y, 26, 5);
            // The charge bar turns gold above 0.48 and orange-red above 0.84.
            g.FillRectangle(charge > .84 ? Brushes.OrangeRed : charge > .48 ? Brushes.Gold : Brushes.Aquamarine, x + 1, y + 1, 24 * charge, 3);
        }
        foreach (var shot in fires) {
            // Shots are drawn for 1450 ms; before hitAge they travel 0.27 units/ms after a 130 ms
            // wind-up. Example: age 530 → 116 units out.
            var age = now - shot.Start; if (age < 0 || age > 1450) continue;
            var arriving = shot.hitAge > 0 && age >= shot.hitAge;
            var x = (int)Math.Round(arriving ? shot.end : shot.x + shot.dir * (8 + Math.Max(0, age - 130) * .27)); var y = (int)shot.y - 102;
            // On arrival a 16-spark burst spreads by √r over 300 ms and sinks by 5r², in blue
            // tones when blocked.
            if (arriving) { var r = (age - shot.hitAge) / 300.0; if (r <= 1) for (int i = 0; i < 16; i++) { double a = i * Math.PI / 8, d = (i % 2 == 0 ? 23 : 15) * Math.Sqrt(r); g.FillRectangle(shot.blocked != null ? i % 2 == 0 ? Brushes.LightCyan : Brushes.DeepSkyBlue : i % 2 == 0 ? Brushes.Gold : Brushes.OrangeRed, (int)(x + Math.Cos(a) * d), (int)(y + Math.Sin(a) * d + 5 * r * r), 3, 2); } if (r < .24) { g.FillRectangle(Brushes.LightYellow, x - 10, y - 1, 21, 3); g.FillRectangle(Brushes.LightYellow, x - 1, y - 9, 3, 19); } continue; }
            if (age > 1120) continue;
            // The body and trail grow in over 130 ms, up to 10 trail segments.
            var grow = Math.Min(1, age / 130.0); var trail = (int)(grow * 10);
            for (int body = trail; body > 0; body--) { var top = 1 + (int)((10 - body) * .42); g.FillRectangle(body > 5 ? Brushes.OrangeRed : Brushes.Orange, x - shot.dir * body * 2, y - top + (int)(Math.Sin(body + age / 48.0) * 2), 3, 2 * top); }
            // The fireball core is four nested squares with radii 7, 6, 4 and 2, scaled by grow.
            for (int layer = 0; layer < 4; layer++) { var radius = (int)Math.Ceiling((layer == 0 ? 7 : 8 - layer * 2) * grow); if (radius >= 1) { using (var brush = new SolidBrush(layer == 0 ? Color.Firebrick : layer == 1 ? Color.DarkOrange : layer == 2 ? Color.Gold : Color.LightYellow)) { g.FillRectangle(brush, x - radius + 1, y - radius, radius * 2 - 1, radius * 2 + 1); if (radius > 1) g.FillRectangle(brush, x - radius, y - radius + 2, radius * 2 + 1, radius * 2 - 3); } } }
        }
    }
}
