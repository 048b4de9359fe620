/*
 * Finds the address of IDXGISwapChain::Present and hooks it. Install builds an 8x8 hardware device
 * and swap chain on a temporary STATIC window, reads slot 8 of that swap chain's vtable, creates
 * and enables the hook, and then releases every temporary object. PresentDetour runs the stored
 * frame callback with CurrentSwapChain set, then calls the game's own Present. Uninstall only
 * disables the hook; _onFrame stays set.
 */
using System;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace MK11AccessKit.Core;

/// <summary>
/// Runs the mod once a frame from inside IDXGISwapChain::Present. Present's address comes from a
/// throwaway device and swap chain on a window of our own; every swap chain shares the vtable.
/// </summary>
internal static class DxPresentHook
{
    /// <summary>
    /// Vtable slot of Present: IUnknown has 3 methods, IDXGIObject 4, IDXGIDeviceSubObject 1, so
    /// Present is zero-based slot 8. The byte offset is 8 * nint.Size, which is 64 in a 64-bit
    /// process.
    /// </summary>
    const int SWAPCHAIN_PRESENT = 8;
    const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    const uint DXGI_USAGE_RENDER_TARGET_OUTPUT = 0x20;
    const int D3D_DRIVER_TYPE_HARDWARE = 1;
    const uint D3D11_SDK_VERSION = 7;

    static IHook<PresentFn>? _hook;
    static Action? _onFrame;

    /// <summary>The swap chain being presented while the frame callback runs; zero outside Present.</summary>
    public static nint CurrentSwapChain { get; private set; }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int PresentFn(nint swapChain, uint syncInterval, uint flags);

    /// <summary>
    /// Mirrors DXGI_SWAP_CHAIN_DESC field for field: the mode description, then the sample
    /// description, usage, buffer count, window, windowed flag, swap effect and flags. Sequential
    /// layout makes field order part of the contract. A zero SwapEffect means
    /// DXGI_SWAP_EFFECT_DISCARD.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SwapChainDesc
    {
        public uint Width, Height, RefreshNumerator, RefreshDenominator, Format, ScanlineOrdering, Scaling;
        public uint SampleCount, SampleQuality, BufferUsage, BufferCount;
        public nint OutputWindow;
        public int Windowed;
        public uint SwapEffect, Flags;
    }

    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDeviceAndSwapChain(nint adapter, int driverType, nint software, uint flags,
        nint featureLevels, uint featureLevelCount, uint sdkVersion, ref SwapChainDesc desc,
        out nint swapChain, out nint device, out int featureLevel, out nint context);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    static extern bool DestroyWindow(nint hwnd);

    public static void Install(IReloadedHooks hooks, Action onFrame)
    {
        // STATIC is a predefined window class, so nothing needs registering. Style 0 leaves the
        // window invisible; it only gives the swap chain an OutputWindow.
        nint window = CreateWindowExW(0, "STATIC", "MK11AccessKit", 0, 0, 0, 8, 8, 0, 0, 0, 0);
        nint swapChain = 0, device = 0, context = 0;
        try
        {
            var desc = new SwapChainDesc
            {
                Width = 8, Height = 8, Format = DXGI_FORMAT_B8G8R8A8_UNORM, SampleCount = 1,
                BufferUsage = DXGI_USAGE_RENDER_TARGET_OUTPUT, BufferCount = 1, OutputWindow = window, Windowed = 1,
            };
            // A null adapter with no feature-level list lets D3D11 use its default adapter and
            // levels.
            int hr = D3D11CreateDeviceAndSwapChain(0, D3D_DRIVER_TYPE_HARDWARE, 0, 0, 0, 0, D3D11_SDK_VERSION,
                ref desc, out swapChain, out device, out _, out context);
            // A failing HRESULT is negative. In that case no hook is made and the mod runs without
            // a frame callback, yet Mod.Init still returns 0.
            if (hr < 0 || swapChain == 0)
            {
                Logger.Info("Present", $"FAILED: throwaway swap chain 0x{hr:X8}");
                return;
            }
            // The first read gets the vtable pointer stored at the start of the COM object; the
            // second reads slot 8 from that table.
            nint present = Marshal.ReadIntPtr(Marshal.ReadIntPtr(swapChain), SWAPCHAIN_PRESENT * nint.Size);
            // The callback is stored before the hook is enabled, so the first detoured frame
            // already finds it.
            _onFrame = onFrame;
            _hook = hooks.CreateHook<PresentFn>(PresentDetour, present);
            _hook.Activate().Enable();
            Logger.Info("Present", $"hooked Present @ 0x{present:X}");
        }
        catch (Exception ex)
        {
            Logger.Info("Present", "FAILED: " + ex.Message);
        }
        finally
        {
            // Runs on both the success and the failure path. The hook keeps only the code address,
            // not these objects.
            if (swapChain != 0) Marshal.Release(swapChain);
            if (context != 0) Marshal.Release(context);
            if (device != 0) Marshal.Release(device);
            if (window != 0) DestroyWindow(window);
        }
    }

    /// <summary>Hands Present back to the game, so no frame reaches a reader that is gone.</summary>
    public static void Uninstall() => _hook?.Disable();

    /// <summary>
    /// Runs on whichever thread calls Present. A callback exception is logged and swallowed, so the
    /// game's Present still runs. CurrentSwapChain is cleared before the original is called. _hook
    /// is assigned before Activate, so it is set whenever this runs.
    /// </summary>
    static int PresentDetour(nint swapChain, uint syncInterval, uint flags)
    {
        CurrentSwapChain = swapChain;
        try { _onFrame?.Invoke(); }
        catch (Exception ex) { Logger.Info("Present", "frame callback failed: " + ex); }
        finally { CurrentSwapChain = nint.Zero; }
        return _hook!.OriginalFunction(swapChain, syncInterval, flags);
    }
}
