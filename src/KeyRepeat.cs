/*
 * Stand-in for Windows' key-repeat flag under Mono. Windows sets bit 30 of a WM_KEYDOWN's lParam
 * only on auto-repeat, and ChatInput and Widget act on a key only while it is clear; Mono's
 * Windows Forms sets it on every key press. This filter, added only under Mono, clears it on the
 * first WM_KEYDOWN of a key that no WM_KEYUP has followed yet.
 */
using System.Collections.Generic;
using System.Windows.Forms;

class KeyRepeat : IMessageFilter {
    readonly HashSet<long> down = new HashSet<long>();
    public bool PreFilterMessage(ref Message m) {
        if (m.Msg == 0x101) down.Remove(m.WParam.ToInt64());
        if (m.Msg == 0x100 && down.Add(m.WParam.ToInt64())) m.LParam = new System.IntPtr(m.LParam.ToInt64() & ~0x40000000L);
        return false;
    }
}
