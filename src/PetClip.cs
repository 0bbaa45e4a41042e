/*
 * Builds a timed set of bitmaps for one pet, either from an uploaded image file, reading each GIF
 * frame and its delay, or from a catalog entry whose frames are base64 24 by 24 pixel buffers. At
 * maps a clock in milliseconds to the frame showing then, looping over the summed duration. Both
 * constructors dispose any frames already made before rethrowing a failure.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

public sealed class PetClip : IDisposable {
    private readonly Bitmap[] frames; private readonly int[] delays; private readonly long duration;
    public readonly bool Original;
    public PetClip(byte[] bytes) {
        Original = true;
        using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream)) {
            var dimension = new FrameDimension(image.FrameDimensionsList[0]); int count = image.GetFrameCount(dimension);
            // Property 0x5100 is the GIF frame delay list, four bytes per frame in hundredths of a
            // second; single-frame images skip it.
            byte[] gifDelays = count > 1 && Array.IndexOf(image.PropertyIdList, 0x5100) >= 0 ? image.GetPropertyItem(0x5100).Value : null;
            frames = new Bitmap[count]; delays = new int[count];
            try {
                // Each frame is copied to its own Bitmap because the source image is disposed with
                // the stream. A missing delay counts as 10 units; 5 units gives 50 ms, while 0 or
                // 1 becomes 100 ms.
                for (int i = 0; i < count; i++) { if (count > 1) image.SelectActiveFrame(dimension, i); frames[i] = new Bitmap(image.Width, image.Height); using (var graphics = Graphics.FromImage(frames[i])) graphics.DrawImageUnscaled(image, 0, 0); int units = gifDelays != null && gifDelays.Length >= 4 * i + 4 ? BitConverter.ToInt32(gifDelays, 4 * i) : 10; delays[i] = units < 2 ? 100 : units * 10; duration += delays[i]; }
            } catch { Dispose(); throw; }
        }
    }
    public PetClip(RegisteredPet pet) {
        var animation = pet.animation; var strings = animation == null ? new[] { pet.pixels } : animation.frames; delays = animation == null ? new[] { 100 } : animation.delays; frames = new Bitmap[strings.Length];
        try {
            for (int i = 0; i < frames.Length; i++) {
                var decoded = Convert.FromBase64String(strings[i]); if (decoded.Length != 24 * 24 * 4) throw new FormatException();
                // Swaps bytes 0 and 2 of each pixel, turning RGBA order into the BGRA memory
                // layout of Format32bppArgb.
                for (int offset = 0; offset < decoded.Length; offset += 4) { var b = decoded[offset]; decoded[offset] = decoded[offset + 2]; decoded[offset + 2] = b; }
                frames[i] = new Bitmap(24, 24, PixelFormat.Format32bppArgb); var data = frames[i].LockBits(new Rectangle(0, 0, 24, 24), ImageLockMode.WriteOnly, frames[i].PixelFormat);
                // A 24-pixel row is 96 bytes, already a multiple of four, so one straight copy
                // fills the locked bits.
                try { Marshal.Copy(decoded, 0, data.Scan0, decoded.Length); } finally { frames[i].UnlockBits(data); }
                duration += delays[i];
            }
        } catch { Dispose(); throw; }
    }
    /// <summary>
    /// With delays 100 and 50, time 1330 gives 1330 % 150 = 130; passing frame 0's 100 leaves 30,
    /// below 50, so frame 1.
    /// </summary>
    public Bitmap At(long time) { if (frames.Length == 1) return frames[0]; long elapsed = time % duration; for (int i = 0; i < frames.Length; i++) { if (elapsed < delays[i]) return frames[i]; elapsed -= delays[i]; } return frames[0]; }
    /// <summary>
    /// Null checks cover frames never built when a constructor failed partway.
    /// </summary>
    public void Dispose() { foreach (var frame in frames) if (frame != null) frame.Dispose(); }
}
