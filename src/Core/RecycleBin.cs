namespace Squeeze.Core;

using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Sending a file to the Recycle Bin.
///
/// File.Delete does not put it in the bin: it is gone for good. The shell's own
/// delete operation, with undo allowed, is what puts it in the bin, as Explorer does.
/// </summary>
public static partial class RecycleBin
{
    // FO_DELETE. Without FOF_NOCONFIRMATION the shell asks the question itself.
    private const uint FoDelete = 0x0003;
    private const ushort FofAllowUndo = 0x0040;     // to the Recycle Bin, not away
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoErrorUi = 0x0400;
    private const ushort FofWantNukeWarning = 0x4000;

    /// <summary>
    /// Returns null when the file has been moved into the bin, or the reason it
    /// was not: it is always reported, never dropped on the floor.
    /// </summary>
    public static string? Send(string path)
    {
        // Checked first so a missing file is reported as such, not as a shell error.
        if (!File.Exists(path)) return "The file is no longer there.";

        // A drive with no Recycle Bin deletes outright, however this is asked to
        // behave - say so instead of quietly destroying the video.
        if (!Covers(path)) return "The drive it is on has no Recycle Bin.";

        var op = new SHFILEOPSTRUCT
        {
            wFunc = FoDelete,
            // Double null terminated, exactly one path: the operation works on a
            // list of them and this must not be any longer.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi | FofWantNukeWarning,
        };

        int error = SHFileOperationW(ref op);
        if (error != 0) return $"Windows could not move it to the Recycle Bin (error {error}).";
        // A zero return alone does not prove the move happened: the operation can be aborted, or
        // the file can still be there.
        if (op.fAnyOperationsAborted || File.Exists(path))
            return "It was not moved to the Recycle Bin.";

        return null;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);

    /// <summary>Whether the drive the path is on has a Recycle Bin: the shell is asked about its root.</summary>
    public static bool Covers(string path)
    {
        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf<SHQUERYRBINFO>() };
        try { return SHQueryRecycleBinW(Path.GetPathRoot(Path.GetFullPath(path)), ref info) == 0; }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    // Asking whether a root has one at all, without which Squeeze would say it
    // had sent the video somewhere it could not have gone.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? root, ref SHQUERYRBINFO info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    /// <summary>
    /// Pack 8 keeps this struct's layout matching the one the shell expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SHQUERYRBINFO
    {
        public uint cbSize;
        public long i64Size;
        public long i64NumItems;
    }
}
