/*
 * Declares a private rectangle of four integer edges and a bool-returning callback that takes two
 * native-sized integer values.
 */
using System.Windows.Forms;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    private struct HotkeyRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    private delegate bool HotkeyWindowCallback(nint window, nint parameter);
}
