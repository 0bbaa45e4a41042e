/*
 * Defines the JSON shapes exchanged with the room service and the one HTTP gateway to it.
 * Office.Call serializes any object, posts it to the sync endpoint and deserializes the reply as
 * the requested type, such as a Snapshot whose peers arrive as plain Animal records. RemoteAnimal
 * wraps one peer and eases its drawn position toward each newest sample.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public class Animal {
    public string id { get; set; } public string name { get; set; } public int pet { get; set; } public double x { get; set; } public double y { get; set; } public int face { get; set; }
    public int effect { get; set; } public int effectSeq { get; set; } public int effectDir { get; set; } public int effectMs { get; set; } public long EffectStart; public string message { get; set; } public int chatMs { get; set; } public long ChatUntil;
    public readonly List<EffectPose> Trail = new List<EffectPose>();
}
public class RemoteAnimal : Animal {
    double targetX, targetY; public bool Walking { get; private set; }
    /// <summary>
    /// Starts at the first sample's position so a newly seen peer appears in place; id is set only
    /// here, since Receive does not copy it.
    /// </summary>
    public RemoteAnimal(Animal first) { id = first.id; x = first.x; y = first.y; Receive(first); }
    /// <summary>
    /// Only the target moves; drawn x and y catch up through Advance.
    /// </summary>
    public void Receive(Animal sample) { targetX = sample.x; targetY = sample.y; face = sample.face; name = sample.name; pet = sample.pet; }
    public void Advance(double dt) {
        var dx = targetX - x; var dy = targetY - y; var dist = Math.Sqrt(dx * dx + dy * dy); Walking = dist > 0; if (!Walking) return;
        // Speed grows with the gap: at 30 px it is 72 + 12 * 3 = 108 px/s, capping at 216 from 66
        // px. With dt 0.1 s, amount is 0.1 * 108 / 30 = 0.36 of the gap, clamped to 1 when a step
        // would overshoot.
        var speed = 72.0 + Math.Min(144.0, Math.Max(0.0, dist - 18.0) * 3); var amount = Math.Min(1, dt * speed / dist);
        // A full step snaps exactly to the target, so the next Advance sees distance 0 and Walking
        // turns false.
        x = amount == 1 ? targetX : x + dx * amount; y = amount == 1 ? targetY : y + dy * amount;
    }
}
/// <summary>
/// One afterimage of the trail effect, at a drawn position and pose, stamped with its clock time.
/// </summary>
public class EffectPose { public int X, Y, Face, Bob; public long Time; }
/// <summary>
/// A raised shield as the service reports it; Start is its raise time rebased onto the local clock.
/// </summary>
public class ShieldState { public string id { get; set; } public int dir { get; set; } public int age { get; set; } public long Start; }
/// <summary>
/// A fireball from source at (x, y) flying along dir. A shot that meets someone reaches end at hitAge
/// ms; victim is who it hit, hit numbers that push once, and blocked names the shield that stopped it.
/// </summary>
public class FireShot { public string source { get; set; } public double x { get; set; } public double y { get; set; } public int dir { get; set; } public int age { get; set; } public int hitAge { get; set; }
    public double end { get; set; } public string blocked { get; set; } public string victim { get; set; } public long hit { get; set; } public long Start; }
public class Welcome : Animal { public string token { get; set; } }
public class BackgroundInfo { public string id { get; set; } public string name { get; set; } public string png { get; set; } }
public class BackgroundReply { public BackgroundInfo[] items { get; set; } }
public class Snapshot { public ShieldState[] shields { get; set; } public FireShot[] fires { get; set; } public Animal[] peers { get; set; } public RoomBall ball { get; set; } }
public class PetAnimation { public string[] frames { get; set; } public int[] delays { get; set; } }
public class RegisteredPet { public int hasOriginal { get; set; } public int id { get; set; } public string name { get; set; } public string pixels { get; set; } public PetAnimation animation { get; set; } }
public class RemovedPet { public int revision { get; set; } public int pet { get; set; } }
public class CatalogPage { public RemovedPet[] removed { get; set; } public RegisteredPet[] items { get; set; } }
public class Art { public string[][] patterns { get; set; } public string[][] palettes { get; set; } }
public static class Office {
    /// <summary>
    /// Shared by every request; calls longer than 7 seconds end in a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(7) };
    /// <summary>
    /// The room service's address; OFFICE_SITE points a run at another one, such as the stand-in.
    /// </summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("OFFICE_SITE") ?? "https://pets.example/";
    public static Task<byte[]> Original(int id) { return client.GetByteArrayAsync(Site + "art/" + id); }
    public static async Task<T> Call<T>(object data) {
        var json = new JavaScriptSerializer();
        using (var body = new StringContent(json.Serialize(data), System.Text.Encoding.UTF8, "application/json"))
        using (var response = await client.PostAsync(Site + "sync", body)) {
            // 410 Gone becomes an InvalidOperationException with a user-facing message; other
            // failures throw HttpRequestException.
            if (response.StatusCode == HttpStatusCode.Gone) throw new InvalidOperationException("방 연결이 만료됐어요. 다시 입장해 주세요.");
            response.EnsureSuccessStatusCode();
            return json.Deserialize<T>(await response.Content.ReadAsStringAsync());
        }
    }
    /// <summary>
    /// TLS 1.2 is set before the form starts making requests.
    /// </summary>
    [STAThread] static void Main() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); if (Type.GetType("Mono.Runtime") != null) System.Windows.Forms.Application.AddMessageFilter(new KeyRepeat()); System.Windows.Forms.Application.Run(new Widget()); }
}
