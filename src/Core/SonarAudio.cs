/*
 * Mixes four looping wall sounds and up to six pitched one-shot item sounds into 16-bit stereo
 * blocks, and streams them through a ring of eight waveOut buffers from a background thread.
 * Initialize loads the WAVs, opens the device and starts MixLoop. After that, the main thread only
 * sets gain targets or starts pings and shots, while the mixer thread moves each voice's gain
 * toward its target once per block. Voice and Shot fields are shared by both threads. Pings and
 * shots are restarted under _mixLock, so a block that is being rendered cannot overwrite a
 * restart. Dispose stops the thread before it frees the native buffers.
 */
using System.Runtime.InteropServices;

namespace MK11AccessKit.Core;

/// Wall proximity sonar, four independent stereo voices, pre-mixed in C# and
/// shipped to a PCM waveOut device. Each wall has its own continuously looping
/// WAV that pans to the wall's side; its loudness follows the wall's proximity.
internal sealed class SonarAudio : IDisposable
{
    // Secondary buffer at 44.1 kHz / 16-bit / stereo, 512-frame blocks (~11.6 ms).
    private const int SampleRate = 44100;
    private const int Channels = 2;
    private const int BlockFrames = 512;
    private const int BlockCount = 8;
    /// <summary>
    /// 512 frames × 2 channels × 2 bytes gives 2048 bytes per block.
    /// </summary>
    private const int BlockBytes = BlockFrames * Channels * 2;
    // Gain slew in units/second: a full 0-1 swing takes ~167 ms.
    private const float GainSlew = 6f;

    // Push ping: a one-shot replay of the wall's own sample, 0.32 s long,
    // with a 20 ms linear attack and a 180 ms linear release.
    private const int PingFrames = 14112;    // 0.32 s
    /// <summary>
    /// Frame counts are seconds times 44100: 0.02 s gives 882, and 0.32 s gives the 14112 above.
    /// </summary>
    private const int PingAttack = 882;      // 20 ms
    /// <summary>
    /// Release starts once fewer than 7938 frames remain, which is after 14112 − 7938 = 6174
    /// frames. A ping therefore holds full level from frame 882 to frame 6174.
    /// </summary>
    private const int PingRelease = 7938;    // 180 ms of the 0.32 s
    // One-shots (pickups) layer on top of the sustained walls: six voices;
    // when all are busy the one furthest into its sample is stolen.
    private const int ShotSlots = 6;

    /// <summary>
    /// Pan from -1 to 1 becomes an angle from 0 to π/2, and cos and sin of that angle give left and
    /// right gains whose squares sum to 1. Pan 0 gives about 0.707 per side. Pan 0.85 gives an
    /// angle of about 1.453 rad, so left is about 0.118 and right about 0.993.
    /// </summary>
    private const double QuarterPi = Math.PI / 4;

    /// <summary>
    /// Indexed by (int)WallDir, so Load fills them in the order north, south, east, west.
    /// </summary>
    private readonly Voice[] _voices = new[] { new Voice(), new Voice(), new Voice(), new Voice() };
    /// <summary>
    /// Interleaved stereo accumulator for one block, with left at even indices and right at odd
    /// ones. RenderBlock clears it, and WritePcm reads it.
    /// </summary>
    private readonly float[] _mix = new float[BlockFrames * Channels];
    private readonly Shot[] _shots = new Shot[ShotSlots];
    /// <summary>
    /// Stays empty when chest.wav fails to load. PlayItem and HasItemSound test its length.
    /// </summary>
    private float[] _chest = Array.Empty<float>();
    /// <summary>
    /// Held by the mixer thread while it renders a block, and by Ping and PlayItem while they
    /// restart a voice, so the mixer never writes a stale position back over a restart.
    /// </summary>
    private readonly object _mixLock = new();

    // ---- P/Invoke: WAVE_MAPPER default device, polled ring of eight buffers ----

    private const int WAVE_MAPPER = -1;
    /// <summary>
    /// With no callback, MixLoop finds finished blocks by polling WHDR_DONE in each header.
    /// </summary>
    private const int CALLBACK_NULL = 0;
    // WAVEHDR.dwFlags, polled as a DWORD at this offset on x64:
    // lpData(8) dwBufferLength(4) dwBytesRecorded(4) dwUser(8) dwFlags(4). WHDR_DONE = 1.
    private const int WhdrFlagsOffset = 24;
    private const int WHDR_DONE = 0x00000001;

    /// <summary>
    /// Field order follows the native format structure that waveOutOpen reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// With 8-byte pointers, the fields before dwFlags take 8+4+4+8 = 24 bytes, which is where
    /// WhdrFlagsOffset reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    /// <summary>
    /// Each winmm call returns an MMRESULT, and 0 means success.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out nint hwo, int uDeviceID, ref WAVEFORMATEX fmt,
        nint cb, nint inst, int flags);
    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint hwo, nint hdr, int size);
    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint hwo, nint hdr, int size);
    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint hwo, nint hdr, int size);
    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint hwo);
    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint hwo);

    // ---- state ----

    private nint _hwo;
    /// <summary>
    /// _hdr, _buf and _queued are parallel arrays of BlockCount entries. They stay empty until
    /// OpenDevice, so the loops in Dispose do nothing if the device was never opened.
    /// </summary>
    private nint[] _hdr = Array.Empty<nint>();
    private nint[] _buf = Array.Empty<nint>();
    /// <summary>
    /// True once a block has been written to the device at least once. Only then does MixLoop wait
    /// for it to come back.
    /// </summary>
    private bool[] _queued = Array.Empty<bool>();
    private Thread? _thread;
    /// <summary>
    /// Cleared by Dispose to end MixLoop and any wait inside it.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Starts false. Until Enabled is set, every gain target is forced to 0 and pings and items are
    /// dropped.
    /// </summary>
    private volatile bool _enabled;
    /// <summary>
    /// Read by the mixer for every sample, without the lock.
    /// </summary>
    private float _master = 1f;

    /// <summary>
    /// Set true only after both Load and OpenDevice succeed.
    /// </summary>
    public bool Available { get; private set; }

    public float MasterVolume
    {
        get { return _master; }
        set { _master = value < 0f ? 0f : (value > 1f ? 1f : value); }
    }

    /// When false, wall gains fade to zero and pings and item sounds are ignored.
    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            // Setting the same value again does nothing: no log line and no change to targets.
            if (_enabled == value) { return; }
            _enabled = value;
            // Only disabling touches targets. Enabling leaves the walls at 0 until the next
            // SetWall or SetGain.
            if (!value)
            {
                // Fade to silence through the gain slew rather than hard-cutting.
                for (int i = 0; i < _voices.Length; i++) { _voices[i].GainTarget = 0f; }
            }
            Logger.Debug("Sonar", "sonar " + (value ? "on" : "off"));
        }
    }

    /// <summary>
    /// Returns null if any wall WAV fails to load or the device fails to open. A missing chest.wav
    /// alone does not fail it.
    /// </summary>
    public static SonarAudio? Initialize(string modDir)
    {
        SonarAudio s = new();
        try
        {
            s.Load(modDir);
            s.OpenDevice();
            s.Available = true;
            Logger.Info("Sonar", "sonar audio ready");
            return s;
        }
        catch (Exception e)
        {
            Logger.Info("Sonar", "sonar audio unavailable: " + e.Message);
            // Frees whatever OpenDevice had allocated before it threw.
            try { s.Dispose(); } catch { }
            return null;
        }
    }

    /// <summary>
    /// All four wall files must load. The first failure throws out to Initialize.
    /// </summary>
    private void Load(string modDir)
    {
        // Wall order is WallDir: N, S, E, W. North and south sit centred,
        // east and west are panned to their side.
        (string file, float pan)[] walls =
        {
            ("wall_north.wav",  0.00f),
            ("wall_south.wav",  0.00f),
            ("wall_east.wav",   0.85f),
            ("wall_west.wav",  -0.85f),
        };
        string dir = Path.Combine(modDir, "assets", "sonar");
        for (int i = 0; i < walls.Length; i++)
        {
            string path = Path.Combine(dir, walls[i].file);
            // LoadWavMono throws on anything other than 16-bit mono at 44100 Hz.
            _voices[i].Samples = LoadWavMono(path);
            _voices[i].Pan = walls[i].pan;
            Logger.Info("Sonar", $"loaded {walls[i].file}: {_voices[i].Samples.Length} frames " +
                $"({_voices[i].Samples.Length / (double)SampleRate:0.00}s) pan={walls[i].pan:0.00}");
        }
        // The slots are created even when chest.wav then fails, so PlayItem's slot search never
        // meets null.
        for (int i = 0; i < ShotSlots; i++) { _shots[i] = new Shot(); }
        try
        {
            _chest = LoadWavMono(Path.Combine(dir, "chest.wav"));
            Logger.Info("Sonar", $"loaded chest.wav: {_chest.Length} frames " +
                $"({_chest.Length / (double)SampleRate:0.00}s)");
        }
        catch (Exception ex)
        {
            Logger.Info("Sonar", "chest.wav unavailable, item pings disabled: " + ex.Message);
        }
    }

    public bool HasItemSound { get { return _chest.Length != 0; } }

    /// <summary>
    /// Checks the RIFF/WAVE header, scans the chunks for fmt and data, and converts 16-bit samples
    /// to floats in [-1, 1).
    /// </summary>
    private static float[] LoadWavMono(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' ||
            b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": not a RIFF/WAVE file");
        }
        int channels = 0;
        int rate = 0;
        int bits = 0;
        int dataStart = -1;
        int dataLen = 0;
        // Chunks begin after the 12-byte RIFF header. Each one is a 4-byte id, a 4-byte size and
        // then the body.
        int pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
            int size = BitConverter.ToInt32(b, pos + 4);
            int body = pos + 8;
            // A negative size, or one that runs past the end, is cut to the bytes that remain. A
            // truncated data chunk still yields the frames that are present.
            if (size < 0 || body + size > b.Length) { size = b.Length - body; }
            if (id == "fmt ")
            {
                // In the fmt body, channels is at offset 2, the sample rate at 4 and bits per
                // sample at 14. A later fmt chunk replaces earlier values.
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
            }
            else if (id == "data")
            {
                dataStart = body;
                dataLen = size;
            }
            // Chunks are word-aligned: odd sizes carry one pad byte.
            pos = body + size + (size & 1);
        }
        if (dataStart < 0)
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": no data chunk");
        }
        // A file without a fmt chunk also lands here, because all three values stay 0.
        if (channels != 1 || bits != 16 || rate != SampleRate)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)}: expected 16-bit mono {SampleRate} Hz, " +
                $"got {bits}-bit {channels}ch {rate} Hz");
        }
        // An odd trailing byte in the data chunk is dropped.
        int frames = dataLen / 2;
        float[] samples = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            // -32768 maps to exactly -1, and 32767 maps to about 0.99997.
            samples[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
        }
        return samples;
    }

    // ---- gain control (called from the main-thread reader) ----

    /// Proximity 0..1 mapped through a steepening curve so near walls dominate.
    public void SetWall(WallDir dir, float proximity)
    {
        // The curve is p²(0.3 + 0.7p). For example, p = 0.2 gives 0.0176, p = 0.5 gives 0.1625 and
        // p = 1 gives 1, so far walls stay quiet.
        float p = proximity < 0f ? 0f : (proximity > 1f ? 1f : proximity);
        SetGain(dir, p * p * (0.3f + 0.7f * p));
    }

    /// <summary>
    /// Clamps to the range 0 to 1. While disabled, the target is forced to 0, so calls made then
    /// keep the walls silent.
    /// </summary>
    public void SetGain(WallDir dir, float gain)
    {
        float g = gain < 0f ? 0f : (gain > 1f ? 1f : gain);
        _voices[(int)dir].GainTarget = _enabled ? g : 0f;
    }

    /// <summary>
    /// Returns the target, not the current gain, which may still be moving toward it.
    /// </summary>
    public float GainOf(WallDir dir)
    {
        return _voices[(int)dir].GainTarget;
    }

    /// <summary>
    /// Restarts the wall's ping from its first frame even if one is already sounding. The gain is
    /// clamped to the range 0 to 1.
    /// </summary>
    public void Ping(WallDir dir, float gain)
    {
        if (!_enabled) { return; }
        Voice v = _voices[(int)dir];
        if (v.Samples.Length == 0) { return; }
        lock (_mixLock)
        {
            v.PingPos = 0;
            v.PingLen = PingFrames;
            v.PingLeft = PingFrames;
            v.PingGain = gain < 0f ? 0f : (gain > 1f ? 1f : gain);
        }
    }

    /// <summary>
    /// The mixer counts PingLeft down by up to 512 per block. This turns false once every ping's
    /// 14112 frames have been rendered.
    /// </summary>
    public bool AnyPingActive()
    {
        for (int i = 0; i < _voices.Length; i++)
        {
            if (_voices[i].PingLeft > 0) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Semitones become a playback rate of 2^(s/12). For example, +12 gives 2.0, -12 gives 0.5 and
    /// +7 gives about 1.498.
    /// </summary>
    public void PlayItem(float pan, float semitones, float gain)
    {
        if (!_enabled || _chest.Length == 0)
        {
            return;
        }
        Shot? s = null;
        for (int i = 0; i < ShotSlots; i++)
        {
            if (!_shots[i].Active) { s = _shots[i]; break; }
        }
        // All six slots are busy, so the shot with the largest Pos is reused.
        if (s == null)
        {
            // steal the most-played shot (highest position = nearest the end)
            s = _shots[0];
            for (int i = 1; i < ShotSlots; i++)
            {
                if (_shots[i].Pos > s.Pos) { s = _shots[i]; }
            }
        }
        // Pan is clamped to the range -1 to 1 and mapped to an angle the same way the wall voices
        // are.
        double angle = ((pan < -1f ? -1f : (pan > 1f ? 1f : pan)) + 1d) * QuarterPi;
        lock (_mixLock)
        {
            s.Samples = _chest;
            s.Pos = 0;
            s.Rate = Math.Pow(2.0, semitones / 12.0);
            s.Gain = gain < 0f ? 0f : (gain > 1f ? 1f : gain);
            s.PanL = (float)Math.Cos(angle);
            s.PanR = (float)Math.Sin(angle);
            s.Active = true;
        }
    }

    /// <summary>
    /// Only gain targets are zeroed. Walls fade through the slew, and running pings and shots play
    /// on.
    /// </summary>
    public void ClearAll()
    {
        for (int i = 0; i < _voices.Length; i++) { _voices[i].GainTarget = 0f; }
    }

    // ---- device and mixer thread ----

    private void OpenDevice()
    {
        // 16-bit stereo PCM gives 4 bytes per frame and 176400 bytes per second.
        WAVEFORMATEX fmt = new()
        {
            wFormatTag = 1, // WAVE_FORMAT_PCM
            nChannels = Channels,
            nSamplesPerSec = SampleRate,
            wBitsPerSample = 16,
            nBlockAlign = Channels * 2,
            nAvgBytesPerSec = SampleRate * Channels * 2,
            cbSize = 0,
        };
        int mm = waveOutOpen(out _hwo, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
        if (mm != 0)
        {
            throw new InvalidOperationException("waveOutOpen failed, MMRESULT=" + mm);
        }
        _hdr = new nint[BlockCount];
        _buf = new nint[BlockCount];
        _queued = new bool[BlockCount];
        int hdrSize = Marshal.SizeOf<WAVEHDR>();
        for (int i = 0; i < BlockCount; i++)
        {
            _buf[i] = Marshal.AllocHGlobal(BlockBytes);
            // Each block starts as silence.
            for (int j = 0; j < BlockBytes; j++) { Marshal.WriteByte(_buf[i], j, 0); }
            _hdr[i] = Marshal.AllocHGlobal(hdrSize);
            // The header starts with zero flags, and preparing it lets the device accept it in
            // waveOutWrite.
            Marshal.StructureToPtr(new WAVEHDR { lpData = _buf[i], dwBufferLength = BlockBytes }, _hdr[i], false);
            mm = waveOutPrepareHeader(_hwo, _hdr[i], hdrSize);
            if (mm != 0)
            {
                throw new InvalidOperationException("waveOutPrepareHeader failed, MMRESULT=" + mm);
            }
        }
        // Set before Start so MixLoop's loop runs from its first check.
        _running = true;
        // As a background thread, it does not keep the process alive.
        _thread = new Thread(MixLoop)
        {
            Name = "MK11AccessKit.Sonar",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    /// <summary>
    /// Walks the ring in order. On the first pass, each block is written at once, which queues
    /// eight blocks (about 93 ms) ahead. On later passes, it waits for the next block's WHDR_DONE
    /// before refilling and rewriting it.
    /// </summary>
    private void MixLoop()
    {
        int hdrSize = Marshal.SizeOf<WAVEHDR>();
        int next = 0;
        while (_running)
        {
            try
            {
                if (_queued[next])
                {
                    // Wait for the device to hand the block back, up to ~2 s.
                    int waited = 0;
                    // Polls the flags about every millisecond. After 2000 polls, it stops waiting
                    // and refills the block anyway.
                    while (_running && (Marshal.ReadInt32(_hdr[next], WhdrFlagsOffset) & WHDR_DONE) == 0)
                    {
                        Thread.Sleep(1);
                        if (++waited > 2000) { break; }
                    }
                    if (!_running) { break; }
                }
                // Only rendering holds the lock. WritePcm reads _mix, which only this thread uses.
                lock (_mixLock) { RenderBlock(); }
                WritePcm(_buf[next]);
                int mm = waveOutWrite(_hwo, _hdr[next], hdrSize);
                // On failure it logs, pauses 50 ms and still marks the block queued.
                if (mm != 0)
                {
                    Logger.Info("Sonar", "waveOutWrite failed, MMRESULT=" + mm);
                    Thread.Sleep(50);
                }
                _queued[next] = true;
                next = (next + 1) % BlockCount;
            }
            catch (Exception e)
            {
                Logger.Info("Sonar", "mix loop error: " + e.Message);
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Shots are mixed first, then each wall's loop and ping are added into the same buffer. Sums
    /// beyond ±1 are clipped later in WritePcm.
    /// </summary>
    private void RenderBlock()
    {
        Array.Clear(_mix, 0, _mix.Length);
        // dt is 512/44100, about 0.01161 s, so each block moves gain by up to 6 × dt ≈ 0.0697. A
        // full 0→1 swing therefore takes about 14.4 blocks.
        float dt = BlockFrames / (float)SampleRate;
        RenderShots();
        for (int v = 0; v < _voices.Length; v++)
        {
            Voice voice = _voices[v];
            if (voice.Samples.Length == 0) { continue; }
            float from = voice.Gain;
            float to = Approach(voice.Gain, voice.GainTarget, GainSlew * dt);
            voice.Gain = to;
            double angle = (voice.Pan + 1d) * QuarterPi;
            float panL = (float)Math.Cos(angle);
            float panR = (float)Math.Sin(angle);
            float[] samples = voice.Samples;
            int len = samples.Length;
            // A voice whose old and new gains are both 0 is skipped and keeps its loop position,
            // so it resumes where it stopped.
            if (from > 0f || to > 0f)
            {
                double pos = voice.Pos;
                for (int f = 0; f < BlockFrames; f++)
                {
                    // per-frame ramp from the previous gain to the new one
                    float g = from + (to - from) * (f / (float)BlockFrames);
                    // Wraps the loop. A single subtraction is enough because pos advances by one
                    // frame at a time.
                    if (pos >= len) { pos -= len; }
                    int idx = (int)pos;
                    if (idx >= len) { idx = len - 1; }
                    float s = samples[idx] * g * _master;
                    _mix[f * 2] += s * panL;
                    _mix[f * 2 + 1] += s * panR;
                    pos++;
                }
                if (pos >= len) { pos -= len; }
                voice.Pos = pos;
            }
            // The ping replays the wall's own samples from PingPos, independent of the loop
            // position, shaped by the attack and release envelope.
            if (voice.PingLeft > 0)
            {
                double pos = voice.PingPos;
                for (int f = 0; f < BlockFrames && voice.PingLeft > 0; f++)
                {
                    int elapsed = voice.PingLen - voice.PingLeft;
                    float env = 1f;
                    if (elapsed < PingAttack)
                    {
                        env = elapsed / (float)PingAttack;
                    }
                    else if (voice.PingLeft < PingRelease)
                    {
                        env = voice.PingLeft / (float)PingRelease;
                    }
                    int idx = (int)pos;
                    // If the sample is shorter than 14112 frames, frames past its end add nothing
                    // but still count down PingLeft.
                    if (idx < len)
                    {
                        float s = samples[idx] * env * voice.PingGain * _master;
                        _mix[f * 2] += s * panL;
                        _mix[f * 2 + 1] += s * panR;
                    }
                    pos++;
                    voice.PingLeft--;
                }
                voice.PingPos = pos;
            }
        }
    }

    /// <summary>
    /// Reads each shot at a fractional position and advances it by Rate per frame. A shot ends when
    /// its index reaches len − 1, because interpolation needs idx + 1. At rate 2.0, a 44100-frame
    /// sample ends after about 22050 output frames.
    /// </summary>
    private void RenderShots()
    {
        for (int i = 0; i < ShotSlots; i++)
        {
            Shot shot = _shots[i];
            if (!shot.Active) { continue; }
            float[] samples = shot.Samples;
            int len = samples.Length;
            double pos = shot.Pos;
            for (int f = 0; f < BlockFrames; f++)
            {
                int idx = (int)pos;
                if (idx >= len - 1)
                {
                    shot.Active = false;
                    break;
                }
                // linear interpolation for the resampled pitch
                float frac = (float)(pos - idx);
                // For example, pos 10.25 mixes 75% of sample 10 with 25% of sample 11.
                float s = (samples[idx] + (samples[idx + 1] - samples[idx]) * frac) * shot.Gain * _master;
                _mix[f * 2] += s * shot.PanL;
                _mix[f * 2 + 1] += s * shot.PanR;
                pos += shot.Rate;
            }
            // Pos is kept even after the shot ends. PlayItem compares it when stealing a slot.
            shot.Pos = pos;
        }
    }

    /// <summary>
    /// Clips each mixed value to the range -1 to 1 and scales it by 32767, truncating toward zero.
    /// For example, 0.5 becomes 16383, and 1.3 becomes 32767.
    /// </summary>
    private void WritePcm(nint dst)
    {
        for (int i = 0; i < _mix.Length; i++)
        {
            float s = _mix[i];
            if (s > 1f) { s = 1f; }
            else if (s < -1f) { s = -1f; }
            Marshal.WriteInt16(dst, i * 2, (short)(s * 32767f));
        }
    }

    /// <summary>
    /// Moves cur toward target by at most maxStep. For example, cur 0.2, target 1 and step 0.0697
    /// give 0.2697. Within one step, it snaps to target.
    /// </summary>
    private static float Approach(float cur, float target, float maxStep)
    {
        float d = target - cur;
        if (d > maxStep) { return cur + maxStep; }
        if (d < -maxStep) { return cur - maxStep; }
        return target;
    }

    /// <summary>
    /// Order matters. The flag and Join stop the mixer first, then waveOutReset returns the queued
    /// blocks so their headers can be unprepared and freed before the device closes. Initialize
    /// also calls this on a half-built instance.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        try { _thread?.Join(500); } catch { }
        try
        {
            if (_hwo != IntPtr.Zero)
            {
                waveOutReset(_hwo);
                int hdrSize = Marshal.SizeOf<WAVEHDR>();
                for (int i = 0; i < _hdr.Length; i++)
                {
                    if (_hdr[i] != IntPtr.Zero)
                    {
                        waveOutUnprepareHeader(_hwo, _hdr[i], hdrSize);
                        Marshal.FreeHGlobal(_hdr[i]);
                    }
                }
                for (int i = 0; i < _buf.Length; i++)
                {
                    if (_buf[i] != IntPtr.Zero) { Marshal.FreeHGlobal(_buf[i]); }
                }
                waveOutClose(_hwo);
                _hwo = IntPtr.Zero;
            }
        }
        catch { }
        Available = false;
    }

    /// <summary>
    /// Loop position in frames, current and target gain, pan, and the one-shot ping state for one
    /// wall.
    /// </summary>
    private sealed class Voice
    {
        public double Pos;
        public float Gain;
        public float GainTarget;
        public float Pan;
        public double PingPos;
        public int PingLeft;
        public int PingLen;
        public float PingGain;
        public float[] Samples = Array.Empty<float>();
    }

    /// <summary>
    /// One item sound: fractional read position, playback rate, gain, left and right pan gains, and
    /// whether it is still sounding.
    /// </summary>
    private sealed class Shot
    {
        public double Pos;
        public float Gain;
        public bool Active;
        public float[] Samples = Array.Empty<float>();
        public double Rate = 1.0;
        public float PanL = 1f;
        public float PanR = 1f;
    }
}
