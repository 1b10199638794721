using System.Runtime.InteropServices;

namespace BrileTia.Platform.Windows;

/// <summary>
/// Begin moves the calling thread into background mode (idle-class CPU and I/O priority);
/// End hands the normal priorities back.
/// </summary>
public static class BackgroundThread
{
    private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
    private const int THREAD_MODE_BACKGROUND_END = 0x00020000;

    [DllImport("kernel32.dll")]
    private static extern bool SetThreadPriority(nint thread, int priority);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    /// <summary>
    /// Affects only the calling thread, so End must run on the same thread. A false return from
    /// SetThreadPriority is ignored, as in End.
    /// </summary>
    public static void Begin()
    {
        try { SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    public static void End()
    {
        try { SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
