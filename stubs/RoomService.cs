/*
 * A plain stand-in for the room service, for running and testing the widget on this machine; it is
 * not the real service. It listens on http://127.0.0.1:<port>/ (port and data folder from the
 * command line, 8931 and stubs/room by default) and keeps one room in memory: the animals that
 * join and sync, their effects and chat, one ball, fireballs and shields, using the widget's own
 * shapes from Office.cs and RoomBall.cs. Backdrops (backdrops/<id> <name>.png) and registered pets
 * (pets/<id> <name>.gif) are read from the data folder on each request, so files can be added and
 * removed while it runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class RoomService {
    /// <summary>
    /// An animal in the room with what its last sync said; said is when its chat message arrived.
    /// </summary>
    class Member : Welcome { public int dir = 1, mx, my; public long seen, said; }
    static readonly Dictionary<string, Member> members = new Dictionary<string, Member>();
    static readonly Dictionary<string, ShieldState> guards = new Dictionary<string, ShieldState>();
    static readonly List<FireShot> shots = new List<FireShot>();
    static readonly HashSet<int> listed = new HashSet<int>();
    static readonly List<RemovedPet> removals = new List<RemovedPet>();
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static readonly Random random = new Random();
    static RoomBall ball = new RoomBall { x = 240, y = 190 };
    static long hits;
    static string folder;
    static int Int(object value) => Convert.ToInt32(value);
    static double Number(object value) => Convert.ToDouble(value);
    static void Main(string[] args) {
        var port = args.Length > 0 ? args[0] : "8931"; folder = args.Length > 1 ? args[1] : "stubs/room";
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        Console.WriteLine("Room stand-in on http://127.0.0.1:" + port + "/ with data from " + Path.GetFullPath(folder));
        while (true) {
            var context = listener.GetContext(); var response = context.Response;
            try {
                byte[] body; var path = context.Request.Url.AbsolutePath;
                // GET art/<id> answers the pet's original GIF; everything else is a JSON action.
                if (path.StartsWith("/art/")) body = File.ReadAllBytes(PetFiles()[int.Parse(path.Substring(5))]);
                else using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
                    var reply = Handle(json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
                    if (reply == null) response.StatusCode = 410;
                    body = Encoding.UTF8.GetBytes(json.Serialize(reply)); response.ContentType = "application/json; charset=utf-8";
                }
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e) { response.StatusCode = e is KeyNotFoundException ? 404 : 500; Console.WriteLine(e.Message); }
            try { response.Close(); } catch (HttpListenerException) { }
        }
    }
    /// <summary>
    /// Splits "<id> <name>.ext" into its id and name.
    /// </summary>
    static string[] Parts(string file) => Path.GetFileNameWithoutExtension(file).Split(new[] { ' ' }, 2);
    static Dictionary<int, string> PetFiles() => Directory.GetFiles(Path.Combine(folder, "pets"), "*.gif").ToDictionary(file => int.Parse(Parts(file)[0]));
    /// <summary>
    /// Returns null for an unknown token, which the caller answers with 410 Gone.
    /// </summary>
    static object Handle(Dictionary<string, object> request) {
        var now = clock.ElapsedMilliseconds; var action = (string)request["action"];
        // Animals that have not synced for 15 s have left without saying so.
        foreach (var lost in members.Values.Where(m => now - m.seen > 15000).ToArray()) Drop(lost);
        if (action == "backgrounds") return new { items = Directory.GetFiles(Path.Combine(folder, "backdrops"), "*.png").OrderBy(file => file)
            .Select(file => new BackgroundInfo { id = Parts(file)[0], name = Parts(file).Last(), png = Convert.ToBase64String(File.ReadAllBytes(file)) }).ToArray() };
        if (action == "catalog") return Catalog(Int(request["after"]), Int(request["removedAfter"]));
        if (action == "join") {
            var joined = new Member { id = Guid.NewGuid().ToString("N"), token = Guid.NewGuid().ToString("N"), name = (string)request["name"], pet = Int(request["pet"]),
                face = Int(request["face"]), x = random.Next(40, 441), y = random.Next(150, 232), seen = now };
            members[joined.token] = joined;
            return new { joined.id, joined.token, joined.x, joined.y };
        }
        if (!members.TryGetValue(request["token"] as string ?? "", out var me)) return null;
        me.seen = now;
        if (action == "leave") { Drop(me); return new { }; }
        if (action == "chat") { me.message = (string)request["message"]; me.said = now; return new { }; }
        me.x = Number(request["x"]); me.y = Number(request["y"]); me.face = Int(request["face"]); me.dir = Int(request["dir"]); me.mx = Int(request["mx"]); me.my = Int(request["my"]);
        if (request["changePet"] != null) me.pet = Int(request["changePet"]);
        // An effect is taken once per seq; its age puts its start back to when it was pressed.
        if (request["fx"] is Dictionary<string, object> fx && Int(fx["seq"]) != me.effectSeq) { me.effect = Int(fx["kind"]); me.effectSeq = Int(fx["seq"]); me.effectDir = Int(fx["dir"]); me.EffectStart = now - Int(fx["age"]); }
        if ((bool)request["shield"]) guards[me.id] = new ShieldState { id = me.id, dir = me.dir, Start = now };
        shots.RemoveAll(shot => now - shot.Start > 1450);
        if ((bool)request["fire"] && !shots.Any(shot => shot.source == me.id)) Fire(me, now);
        // A shot numbers its hit once it reaches the victim, so the victim is pushed then and once.
        foreach (var shot in shots) { shot.age = (int)(now - shot.Start); if (shot.victim != null && shot.hit == 0 && shot.age >= shot.hitAge) shot.hit = ++hits; }
        foreach (var id in guards.Keys.Where(id => now - guards[id].Start >= 5000).ToArray()) guards.Remove(id);
        foreach (var guard in guards.Values) guard.age = (int)(now - guard.Start);
        Carry(me, now);
        if (request["play"] is Dictionary<string, object> play) Kick(me, play, now);
        ball.age = (int)(now - ball.Start);
        return new { ball, fires = shots, shields = guards.Values, peers = members.Values.Select(m => new { m.id, m.name, m.pet, m.x, m.y, m.face, m.effect, m.effectSeq, m.effectDir,
            effectMs = Math.Max(0, 6 * 4 * 80 - (now - m.EffectStart)), m.message, chatMs = m.message == null ? 0 : Math.Max(0, 6000 - (now - m.said)) }) };
    }
    static void Drop(Member member) { members.Remove(member.token); guards.Remove(member.id); if (ball.owner == member.id) ball.owner = null; }
    /// <summary>
    /// Resets the ball to the centre spot after a goal, keeps a held ball at its owner's feet (as
    /// the widget's Feet places it), and gives a ball at rest to an animal within 12 units.
    /// </summary>
    static void Carry(Member me, long now) {
        if (ball.goal != null && now - ball.Start > ball.goal.hitMs + 900) ball = new RoomBall { x = 240, y = 190 };
        var aim = me.mx == 0 && me.my == 0 ? me.dir : me.mx; var length = Math.Max(1, Math.Sqrt(aim * aim + me.my * me.my));
        if (ball.owner == me.id) { ball.x = Math.Max(28, Math.Min(452, me.x + 11 * aim / length)); ball.y = Math.Max(144, Math.Min(239, me.y + 10 * me.my / length)); return; }
        var at = ball.Position(now, out _);
        if (ball.owner == null && ball.goal == null && now - ball.Start >= ball.duration && Math.Pow(at.X - me.x, 2) + Math.Pow(at.Y - me.y, 2) < 144)
            ball = new RoomBall { x = at.X, y = at.Y, owner = me.id, Start = now };
    }
    /// <summary>
    /// Kicks the ball from where it is when the kicker stands within 17 units, by the rules that
    /// Widget.Kick predicts: a pass goes 69 units in 520 ms or snaps to the best-placed animal
    /// ahead, a shot goes 115 + 150·power in 740 + 240·power ms. A shot whose path reaches a goal
    /// line inside the net scores there; otherwise the ball stops at the field's edge.
    /// </summary>
    static void Kick(Member me, Dictionary<string, object> play, long now) {
        var at = ball.Position(now, out _);
        if (Math.Pow(at.X - me.x, 2) + Math.Pow(at.Y - me.y, 2) > 289) return;
        var shoot = (string)play["kind"] == "shot"; var power = Number(play["power"]);
        var kick = new RoomBall { x = at.X, y = at.Y, dx = Number(play["dx"]), dy = Number(play["dy"]), range = shoot ? 115 + 150 * power : 69, duration = shoot ? 740 + 240 * power : 520, kind = shoot ? "shot" : "pass", Start = now };
        var aimX = kick.dx; var aimY = kick.dy; var best = double.MaxValue;
        if (!shoot) foreach (var peer in members.Values.Where(m => m != me)) {
            var px = peer.x - at.X; var py = peer.y - at.Y; var distance = Math.Sqrt(px * px + py * py);
            var cosine = (px * aimX + py * aimY) / (distance * Math.Sqrt(aimX * aimX + aimY * aimY)); var score = distance + 150 * (1 - cosine);
            if (distance > 8 && distance <= 118 && cosine > .82 && score < best) { best = score; kick.dx = px; kick.dy = py; kick.range = distance + 4; kick.duration = 320 + distance * 3; }
        }
        var length = Math.Sqrt(kick.dx * kick.dx + kick.dy * kick.dy); var ux = kick.dx / length; var uy = kick.dy / length;
        // The goal lines are x = 20 and x = 460 inside the nets that OnPaint draws, open from y 155 to 225.
        var toLine = Edge(at.X, ux, 20, 460);
        if (shoot && toLine >= 0 && toLine <= kick.range && Math.Abs(at.Y + uy * toLine - 190) <= 35) kick.goal = new BallGoal { side = Math.Sign(ux), hitMs = (int)(kick.duration * (1 - Math.Sqrt(1 - toLine / kick.range))) };
        else kick.range = new[] { kick.range, Edge(at.X, ux, 8, 472), Edge(at.Y, uy, 140, 245) }.Min();
        ball = kick;
    }
    /// <summary>
    /// How far along a unit step the value goes from from before it leaves low..high.
    /// </summary>
    static double Edge(double from, double step, double low, double high) => step < 0 ? (low - from) / step : step > 0 ? (high - from) / step : double.MaxValue;
    /// <summary>
    /// The first animal ahead in the shot's row within its 275-unit reach is met at 0.27 units/ms
    /// after the 130 ms wind-up; a shield raised less than 2 s before the meeting blocks the shot
    /// 16 units in front of its owner.
    /// </summary>
    static void Fire(Member me, long now) {
        var shot = new FireShot { source = me.id, x = me.x, y = me.y, dir = me.dir, Start = now };
        var target = members.Values.Where(m => m != me && (m.x - me.x) * me.dir > 8 && (m.x - me.x) * me.dir <= 275 && Math.Abs(m.y - me.y) <= 12).OrderBy(m => Math.Abs(m.x - me.x)).FirstOrDefault();
        if (target != null) {
            shot.hitAge = (int)(130 + (Math.Abs(target.x - me.x) - 8) / .27); shot.end = target.x;
            if (guards.TryGetValue(target.id, out var guard) && now + shot.hitAge - guard.Start < 2000) { shot.blocked = target.id; shot.end -= me.dir * 16; } else shot.victim = target.id;
        }
        shots.Add(shot);
    }
    /// <summary>
    /// Registered pets above after, eight a page, and removals above removedAfter, 64 a page. A pet
    /// whose file is gone since the last look becomes the next removal revision.
    /// </summary>
    static CatalogPage Catalog(int after, int removedAfter) {
        var files = PetFiles();
        foreach (var id in listed.Except(files.Keys).ToArray()) { listed.Remove(id); removals.Add(new RemovedPet { revision = removals.Count + 1, pet = id }); }
        listed.UnionWith(files.Keys);
        return new CatalogPage { items = files.Keys.Where(id => id > after).OrderBy(id => id).Take(8).Select(id => Describe(id, files[id])).ToArray(),
            removed = removals.Where(removal => removal.revision > removedAfter).Take(64).ToArray() };
    }
    /// <summary>
    /// Each GIF frame scaled to 24×24 as RGBA bytes, with its delay in ms (100 when none is given).
    /// </summary>
    static RegisteredPet Describe(int id, string file) {
        using (var image = Image.FromFile(file)) {
            var dimension = new FrameDimension(image.FrameDimensionsList[0]); var count = image.GetFrameCount(dimension);
            var delays = image.PropertyIdList.Contains(0x5100) ? image.GetPropertyItem(0x5100).Value : new byte[0];
            var frames = new string[count]; var times = new int[count];
            for (var i = 0; i < count; i++) {
                image.SelectActiveFrame(dimension, i); var pixels = new byte[24 * 24 * 4];
                using (var frame = new Bitmap(24, 24)) {
                    using (var graphics = Graphics.FromImage(frame)) graphics.DrawImage(image, 0, 0, 24, 24);
                    for (var p = 0; p < 24 * 24; p++) { var color = frame.GetPixel(p % 24, p / 24); pixels[4 * p] = color.R; pixels[4 * p + 1] = color.G; pixels[4 * p + 2] = color.B; pixels[4 * p + 3] = color.A; }
                }
                frames[i] = Convert.ToBase64String(pixels); times[i] = delays.Length >= 4 * i + 4 ? Math.Max(20, BitConverter.ToInt32(delays, 4 * i) * 10) : 100;
            }
            return new RegisteredPet { id = id, name = Parts(file).Last(), pixels = frames[0], hasOriginal = 1, animation = new PetAnimation { frames = frames, delays = times } };
        }
    }
}
