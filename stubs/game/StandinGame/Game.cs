// Stand-in for the game: run inside the stand-in executable (host.c), it puts the game's
// signature bytes and functions at the addresses the mod hooks, lays out UI elements and the
// Krypt world as the mod reads them, asks the loader to start the mod, then plays a scenario file
// frame by frame (about 60 a second), presenting a d3d11 stand-in swap chain each frame.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Reloaded.Hooks;

namespace StandinGame;

static unsafe class Game
{
    const int RVA_CTOR = 0x0ECE760, RVA_SETTEXT_A = 0x0EE7DB0, RVA_SETTEXT_B = 0x0EE7FD0, RVA_SETTEXT_C = 0x0EE90F0;
    const int RVA_SETSTATE = 0x0EE6790, RVA_DISPATCH = 0x0B255E0, RVA_DISPATCH2 = 0x0B25680, RVA_LISTFOCUS = 0x0B22730;
    const int RVA_KRYPT = 0x34B07A0, RVA_GENERATIONS = 0x363E4B8, RVA_VTABLE = 0x0100000;

    static nint _base;
    static readonly Dictionary<string, nint> Elements = new();
    static readonly Dictionary<nint, string> PendingPaths = new();
    static nint _swapChain, _present, _list, _world, _player, _entries;
    static int _nextId = 10;

    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDeviceAndSwapChain(nint adapter, int driverType, nint software, uint flags,
        nint levels, uint levelCount, uint sdk, uint* desc, out nint swapChain, out nint device, out int level, out nint context);

    [DllImport("user32.dll")] static extern void standin_user32_set_key(int vk, int down);
    [DllImport("user32.dll")] static extern void standin_user32_set_foreground(int pid);
    [DllImport("xinput1_4.dll")]
    static extern void standin_xinput_set_pad(uint index, ushort buttons, byte lt, byte rt, short lx, short ly, short rx, short ry);

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: MK11Game <scenario file>"); return 2; }
        var lines = File.ReadAllLines(args[0]);
        _base = Process.GetCurrentProcess().MainModule!.BaseAddress;

        Sig(RVA_CTOR, "48 89 4C 24 08 57 48 83 EC 30");
        foreach (var rva in new[] { RVA_SETTEXT_A, RVA_SETTEXT_B, RVA_SETTEXT_C }) Sig(rva, "40 57 48 83 EC 30 48 C7 44 24");
        Sig(RVA_SETSTATE, "40 57 48 83 EC 30 48 C7 44 24 20 FE FF FF FF 48 89 5C 24 48");
        Sig(RVA_DISPATCH, "48 89 6C 24 20 57 48 83 EC 20 80 79 29 00");
        Sig(RVA_DISPATCH2, "40 53 48 83 EC 20 80 79 29 00 48 8B DA 74 59");
        Sig(RVA_LISTFOCUS, "40 57 48 83 EC 60 48 C7 44 24 20 FE FF FF FF");
        Engine.Register(_base + RVA_CTOR, (nint)(delegate* unmanaged<nint, nint, nint, nint, nint>)&Ctor);
        Engine.Register(_base + RVA_SETTEXT_A, (nint)(delegate* unmanaged<nint, nint, void>)&SetText);
        Engine.Register(_base + RVA_SETTEXT_B, (nint)(delegate* unmanaged<nint, nint, void>)&SetText);
        Engine.Register(_base + RVA_SETTEXT_C, (nint)(delegate* unmanaged<nint, nint, int, void>)&SetTextFlag);
        Engine.Register(_base + RVA_SETSTATE, (nint)(delegate* unmanaged<nint, nint, void>)&SetState);
        Engine.Register(_base + RVA_DISPATCH, (nint)(delegate* unmanaged<nint, nint, void>)&Dispatch);
        Engine.Register(_base + RVA_DISPATCH2, (nint)(delegate* unmanaged<nint, nint, void>)&Dispatch);
        Engine.Register(_base + RVA_LISTFOCUS, (nint)(delegate* unmanaged<nint, int, void>)&ListFocus);

        // The game's window: a BGRA swap chain, 320x180 with one sample unless "swapchain W H SAMPLES" says otherwise.
        var chain = lines.Select(l => l.Trim().Split(' ')).FirstOrDefault(w => w[0] == "swapchain") ?? new[] { "", "320", "180", "1" };
        uint* desc = stackalloc uint[18];
        desc[0] = uint.Parse(chain[1]); desc[1] = uint.Parse(chain[2]); desc[4] = 87; desc[7] = uint.Parse(chain[3]);
        desc[9] = 0x20; desc[10] = 1; desc[14] = 1;
        D3D11CreateDeviceAndSwapChain(0, 1, 0, 0, 0, 0, 7, desc, out _swapChain, out _, out _, out _);
        _present = Marshal.ReadIntPtr(Marshal.ReadIntPtr(_swapChain), 8 * nint.Size);
        _list = Alloc(0x40);

        var start = (delegate* unmanaged<int>)NativeLibrary.GetExport(NativeLibrary.GetMainProgramHandle(), "standin_loader_start");
        int rc = start();
        Console.WriteLine("GAME: mod Init returned " + rc);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Console.WriteLine("GAME: at exit, hooks still on: " + HooksOn());

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (!Run(line)) break;
        }
        Console.WriteLine("GAME: end");
        return 0;
    }

    static int HooksOn() => new[] { RVA_CTOR, RVA_SETTEXT_A, RVA_SETTEXT_B, RVA_SETTEXT_C, RVA_SETSTATE, RVA_DISPATCH,
        RVA_DISPATCH2, RVA_LISTFOCUS }.Count(r => Engine.IsHooked(_base + r)) + (Engine.IsHooked(_present) ? 1 : 0);

    /// <summary>One scenario command; false ends the game.</summary>
    static bool Run(string line)
    {
        var w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < w.Length ? w[i] : "";
        switch (w[0])
        {
            case "ui": Element(w[1], false); break;
            case "text": Element(w[1], true, Arg(2)); break;
            case "set": case "setb":
                Call2(w[0] == "set" ? RVA_SETTEXT_A : RVA_SETTEXT_B, Element(w[1], true), Utf16(Arg(2))); break;
            case "setc":
                ((delegate* unmanaged<nint, nint, int, void>)Engine.Target(_base + RVA_SETTEXT_C))(Element(w[1], true), Utf16(Arg(2)), 0); break;
            case "state": Call2(RVA_SETSTATE, Element(w[1], false), Ansi(Arg(2))); break;
            case "event": case "event2":
                var evt = Alloc(0x20);
                Marshal.WriteIntPtr(evt, 16, Ansi(w[1]));
                Call2(w[0] == "event" ? RVA_DISPATCH : RVA_DISPATCH2, _list, evt); break;
            case "listfocus":
                ((delegate* unmanaged<nint, int, void>)Engine.Target(_base + RVA_LISTFOCUS))(_list, int.Parse(w[1])); break;
            case "key": standin_user32_set_key(int.Parse(Arg(2)), w[1] == "down" ? 1 : 0); break;
            case "press":
                foreach (var vk in w[1..]) standin_user32_set_key(int.Parse(vk), 1);
                Frame();
                foreach (var vk in w[1..]) standin_user32_set_key(int.Parse(vk), 0);
                break;
            case "pad":
                var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1..].Select(int.Parse).Concat(new int[7]).ToArray();
                standin_xinput_set_pad(0, (ushort)p[0], (byte)p[1], (byte)p[2], (short)p[3], (short)p[4], (short)p[5], (short)p[6]); break;
            case "foreground": standin_user32_set_foreground(w[1] == "other" ? 1 : Environment.ProcessId); break;
            case "krypt": Krypt(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
            case "wait":
                var until = Stopwatch.StartNew();
                do Frame(); while (until.ElapsedMilliseconds < int.Parse(w[1]));
                break;
            case "swapchain": break;
            case "end": return false;
            default: Console.Error.WriteLine("GAME: unknown command: " + line); break;
        }
        return true;
    }

    /// <summary>One frame: the game presents, through whatever hook sits on Present.</summary>
    static void Frame()
    {
        ((delegate* unmanaged<nint, uint, uint, int>)Engine.Target(_present))(_swapChain, 1, 0);
        Thread.Sleep(16);
    }

    static void Call2(int rva, nint a, nint b) => ((delegate* unmanaged<nint, nint, void>)Engine.Target(_base + rva))(a, b);

    /// <summary>
    /// The element at a full path, made on first use under the element whose path is its prefix
    /// (made too, as a plain UI element). Text elements go through the game's constructor with a
    /// registration path, by default the last three segments of the full path.
    /// </summary>
    static nint Element(string path, bool text, string registration = "")
    {
        if (Elements.TryGetValue(path, out var e)) return e;
        int dot = path.LastIndexOf('.');
        nint parent = dot > 0 ? Element(path[..dot], false) : 0;
        e = Alloc(0x100);
        Elements[path] = e;
        if (!text) { Init(e, parent, path); return e; }
        if (registration.Length == 0)
        {
            var parts = path.Split('.');
            registration = string.Join(".", parts[Math.Max(0, parts.Length - 3)..]);
        }
        PendingPaths[e] = path;
        ((delegate* unmanaged<nint, nint, nint, nint, nint>)Engine.Target(_base + RVA_CTOR))(e, parent, Ansi(registration), 0);
        return e;
    }

    static void Init(nint e, nint parent, string path)
    {
        Marshal.WriteIntPtr(e, _base + RVA_VTABLE);
        Marshal.WriteIntPtr(e, 0x78, Ansi(path));
        Marshal.WriteInt32(e, 0x80, Encoding.ASCII.GetByteCount(path) + 1);
        Marshal.WriteIntPtr(e, 0x98, parent);
    }

    // ---- the game's own functions at the hooked addresses

    [UnmanagedCallersOnly]
    static nint Ctor(nint self, nint parent, nint registration, nint a4)
    {
        PendingPaths.Remove(self, out var path);
        Init(self, parent, path ?? Marshal.PtrToStringAnsi(registration) ?? "");
        return self;
    }

    [UnmanagedCallersOnly] static void SetText(nint self, nint text) => Marshal.WriteIntPtr(self, 0x50, text);
    [UnmanagedCallersOnly] static void SetTextFlag(nint self, nint text, int flag) => Marshal.WriteIntPtr(self, 0x50, text);
    [UnmanagedCallersOnly] static void SetState(nint self, nint state) => Marshal.WriteIntPtr(self, 0x58, state);
    [UnmanagedCallersOnly] static void Dispatch(nint target, nint evt) => Marshal.WriteIntPtr(target, 0x10, evt);
    [UnmanagedCallersOnly] static void ListFocus(nint list, int index) => Marshal.WriteInt32(list, 0x18, index);

    // ---- the Krypt world

    /// <summary>krypt player X Y Z | krypt object X Y Z [radius] | krypt move X Y Z | krypt turn YAW</summary>
    static void Krypt(string[] w)
    {
        float F(int i) => float.Parse(w[i], System.Globalization.CultureInfo.InvariantCulture);
        if (_world == 0)
        {
            _world = Alloc(0x1000);
            _entries = Alloc(256 * 16);
            Marshal.WriteIntPtr(_world, 0xF40 + 0x18, _entries);
            Marshal.WriteInt32(_world, 0xF40 + 0x24, 256);
            Marshal.WriteIntPtr(_base + RVA_KRYPT, _world);
        }
        if (w[1] == "move") { Place(_player, F(2), F(3), F(4)); return; }
        // The player's rotation floats sit at +0x124; the second is the yaw.
        if (w[1] == "turn") { Marshal.WriteInt32(Marshal.ReadIntPtr(_player, 0x20), 0x128, BitConverter.SingleToInt32Bits(F(2))); return; }
        nint obj = Alloc(0x210);
        Marshal.WriteIntPtr(obj, _base + RVA_VTABLE);
        Marshal.WriteIntPtr(obj, 0x20, Alloc(0x130));
        Marshal.WriteInt32(obj, 0x40, 1);
        Marshal.WriteInt32(obj, 0x20C, BitConverter.SingleToInt32Bits(w.Length > 5 ? F(5) : 50f));
        Place(obj, F(2), F(3), F(4));
        int id = _nextId++, generation = id * 3 + 1;
        Marshal.WriteInt32(_base + RVA_GENERATIONS + id * 4, generation);
        nint handle;
        if (w[1] == "player") { _player = obj; handle = _world + 0xC88; }
        else
        {
            int count = Marshal.ReadInt32(_world, 0xF40 + 0x20);
            handle = _entries + count * 16;
            Marshal.WriteInt32(_world, 0xF40 + 0x20, count + 1);
        }
        Marshal.WriteIntPtr(handle, obj);
        Marshal.WriteInt32(handle, 8, id);
        Marshal.WriteInt32(handle, 12, generation);
    }

    static void Place(nint obj, float x, float y, float z)
    {
        nint xform = Marshal.ReadIntPtr(obj, 0x20);
        Marshal.WriteInt32(xform, 0x118, BitConverter.SingleToInt32Bits(x));
        Marshal.WriteInt32(xform, 0x11C, BitConverter.SingleToInt32Bits(y));
        Marshal.WriteInt32(xform, 0x120, BitConverter.SingleToInt32Bits(z));
    }

    // ---- memory

    static void Sig(long rva, string bytes)
    {
        var b = bytes.Split(' ');
        for (int i = 0; i < b.Length; i++) Marshal.WriteByte(_base + (nint)rva + i, Convert.ToByte(b[i], 16));
    }

    static nint Alloc(int size) => (nint)NativeMemory.AllocZeroed((nuint)size);

    static nint Ansi(string s) => Marshal.StringToHGlobalAnsi(s);

    static nint Utf16(string s) => Marshal.StringToHGlobalUni(s.Replace("\\n", "\n"));
}
