using System.Runtime.InteropServices;

namespace Squeeze.Core;

/// <summary>Asks Windows not to put the PC to sleep while the queue runs. The screen may still turn off.</summary>
public static class KeepAwake
{
    const uint EsContinuous = 0x80000000, EsSystemRequired = 0x00000001;

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);

    static readonly object Gate = new();

    public static bool Held { get; private set; }

    public static void Hold()
    {
        lock (Gate)
        {
            if (Held) return;
            // A zero answer means Windows refused, and the PC may sleep after all.
            Held = SetThreadExecutionState(EsContinuous | EsSystemRequired) != 0;
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            if (!Held) return;
            SetThreadExecutionState(EsContinuous);
            Held = false;
        }
    }
}
