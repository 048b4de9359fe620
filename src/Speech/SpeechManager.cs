/*
 * Wraps the Prism native library. The private constructor initialises a Prism context for the game
 * window and picks the best available backend; Start creates the single shared Instance on its
 * first call only. Any failure leaves _backend at zero, which makes IsInitialized false and turns
 * Speak into a silent no-op rather than an error.
 */
using System;
using System.Runtime.InteropServices;
using MK11AccessKit.Core;

namespace MK11AccessKit.Speech;

/// <summary>
/// Speech through Prism, which hands the text to whatever screen reader is running. Lines come
/// from the game's frame and from the report worker, so Speak takes a lock.
/// </summary>
internal sealed class SpeechManager
{
    readonly object _lock = new();
    readonly nint _backend;

    [DllImport("prism")]
    static extern PrismConfig prism_config_init();

    [DllImport("prism")]
    static extern nint prism_init(ref PrismConfig config);

    [DllImport("prism")]
    static extern nint prism_registry_acquire_best(nint context);

    [DllImport("prism")]
    static extern nint prism_backend_name(nint backend);

    [DllImport("prism")]
    static extern int prism_backend_speak(nint backend, [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
        [MarshalAs(UnmanagedType.U1)] bool interrupt);

    /// <summary>The one started by the start code; null before.</summary>
    public static SpeechManager? Instance { get; private set; }

    public bool IsInitialized => _backend != nint.Zero;

    public string? BackendName { get; }

    SpeechManager(nint hwnd)
    {
        try
        {
            var config = prism_config_init();
            config.Hwnd = hwnd;
            nint context = prism_init(ref config);
            // On either early return BackendName stays null.
            if (context == nint.Zero) { Logger.Info("Speech", "prism_init failed"); return; }
            _backend = prism_registry_acquire_best(context);
            if (_backend == nint.Zero) { Logger.Info("Speech", "no speech backend available"); return; }
            BackendName = Marshal.PtrToStringUTF8(prism_backend_name(_backend));
            Logger.Info("Speech", "speech ready: " + BackendName);
        }
        catch (Exception ex)
        {
            Logger.Info("Speech", "speech unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// With ??=, any later call is ignored, even with a different window handle; the first handle
    /// wins.
    /// </summary>
    public static void Start(nint hwnd) => Instance ??= new SpeechManager(hwnd);

    public void Speak(string text, bool interrupt)
    {
        // Null or empty text is dropped before taking the lock. interrupt is passed unchanged to
        // prism_backend_speak, and its return value is not checked.
        if (!IsInitialized || string.IsNullOrEmpty(text)) return;
        lock (_lock)
        {
            try { prism_backend_speak(_backend, text, interrupt); }
            catch (Exception ex) { Logger.Info("Speech", "speak failed: " + ex.Message); }
        }
    }
}
