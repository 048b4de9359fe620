/*
 * Entry point called by the native loader. Init sets the log folder first, then starts signature
 * scanning and speech, then installs the menu reader's hooks. Only if the reader accepts the build
 * does it hook Present to call reader.OnFrame each frame. It returns 0 on success and 1 when the
 * build is rejected or anything throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using MK11AccessKit.Core;
using MK11AccessKit.Games.MK11;
using MK11AccessKit.Speech;
using Reloaded.Hooks;

namespace MK11AccessKit;

/// <summary>
/// The native loader's way in: it loads this assembly inside the game and calls Init once, with
/// hostfxr's default entry shape. Nothing thrown here may reach the loader.
/// </summary>
internal static class Mod
{
    static IGameReader? _reader;

    public static int Init(IntPtr args, int sizeBytes)
    {
        try
        {
            // This must precede the first Logger call, because the log file is opened at the first
            // write and its folder is fixed from then on.
            Logger.Directory = Path.GetDirectoryName(typeof(Mod).Assembly.Location);
            Logger.Info("Init", $"MK11AccessKit {typeof(Mod).Assembly.GetName().Version} in {Logger.Directory}");
            SigScan.Initialize();
            SpeechManager.Start(Process.GetCurrentProcess().MainWindowHandle);

            var reader = new MK11MenuReader();
            if (!reader.TryInstall(ReloadedHooks.Instance))
            {
                Logger.Info("Init", reader.Name + ": this build is not one the reader knows, mod off");
                reader.Dispose();
                return 1;
            }
            _reader = reader;
            DxPresentHook.Install(ReloadedHooks.Instance, reader.OnFrame);
            // Registered only after a successful install. On the rejection path the reader is
            // disposed at once and _reader stays null.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
            Logger.Info("Init", "ready");
            return 0;
        }
        catch (Exception ex)
        {
            Logger.Info("Init", "FAILED: " + ex);
            return 1;
        }
    }

    static void Shutdown()
    {
        DxPresentHook.Uninstall();
        _reader?.Dispose();
        Logger.Info("Init", "unhooked at exit");
    }
}
