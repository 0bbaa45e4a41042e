/*
 * A TextBox for chat that swallows Enter and raises SubmitRequested instead, and also recognises
 * Enter while an input method is composing. On such an Enter it first forces the IME to commit its
 * pending text, then defers the submit so that text lands first. WndProc tracks composition start
 * and end for IsComposing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class ChatInput : TextBox {
    bool composing;
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr enabled, string cue);
    [DllImport("imm32.dll")]
    static extern IntPtr ImmGetContext(IntPtr window);
    [DllImport("imm32.dll")]
    static extern bool ImmReleaseContext(IntPtr window, IntPtr context);
    [DllImport("imm32.dll")]
    static extern bool ImmNotifyIME(IntPtr context, uint action, uint index, uint value);
    [DllImport("imm32.dll")]
    static extern uint ImmGetVirtualKey(IntPtr window);
    /// <summary>
    /// EM_SETCUEBANNER with wParam 1 keeps the placeholder visible even while focused; it needs a
    /// real window handle, so it is sent once the handle exists. Where user32 has no SendMessage,
    /// as under Mono, the box goes without the placeholder.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); try { SendMessage(Handle, 0x1501, new IntPtr(1), "말하기…"); } catch (TypeLoadException) { } }
    public event Action SubmitRequested;
    public override bool PreProcessMessage(ref Message msg) {
        if (msg.Msg == 0x100) {
            var wp = msg.WParam.ToInt64();
            // While an IME owns the key, WM_KEYDOWN carries VK_PROCESSKEY (229), so
            // ImmGetVirtualKey recovers the real key to detect Enter.
            if (wp == 13 || (wp == 229 && ImmGetVirtualKey(Handle) == 13)) {
                // Bit 30 of lParam marks auto-repeat, so holding Enter submits once; repeats are
                // still swallowed by the return below.
                if ((msg.LParam.ToInt64() & 0x40000000) == 0) {
                    if (composing) {
                        var h = ImmGetContext(Handle);
                        // CPS_COMPLETE commits the unfinished syllable into the text instead of
                        // dropping it.
                        if (h != IntPtr.Zero) try { ImmNotifyIME(h, 0x15, 1, 0); } finally { ImmReleaseContext(Handle, h); }
                    }
                    // Posted, not called, so the committed text is processed first; focus is
                    // rechecked because it may move before this runs.
                    BeginInvoke((Action)delegate { if (Focused && SubmitRequested != null) SubmitRequested(); });
                }
                return true;
            }
        }
        return base.PreProcessMessage(ref msg);
    }
    long ended = -1000; readonly System.Diagnostics.Stopwatch imeClock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Stays true for 50 ms after composition ends; ended starts at -1000 so it reads false at
    /// startup.
    /// </summary>
    public bool IsComposing { get { return composing || imeClock.ElapsedMilliseconds - ended < 50; } }
    protected override void WndProc(ref Message m) {
        if (m.Msg == 0x10D) composing = true;
        if (m.Msg == 0x10E) { composing = false; ended = imeClock.ElapsedMilliseconds; }
        base.WndProc(ref m);
    }
}
