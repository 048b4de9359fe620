/*
 * Copies the finished frame out of a D3D11 swap chain and saves it as a 32-bit BMP, calling COM
 * methods by vtable slot through delegates. Capture gets the back buffer texture, its device and
 * immediate context. It resolves multisampled buffers, copies into a CPU-readable staging texture
 * and maps it. ReadPixels converts the mapped rows into a compact top-down BGRA array. WriteBmp
 * then runs on a pool thread, so the caller only waits for the GPU copy and the pixel conversion.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MK11AccessKit.Core;

/// <summary>
/// Writes the swap chain's back buffer to a BMP, from inside Present.
///
/// Inside Present the current back buffer is already holding the finished frame,
/// so no swap or wait is needed.
/// </summary>
internal static class ScreenCapture
{
    /// <summary>
    /// Interface id handed to GetBuffer so the returned pointer is an ID3D11Texture2D.
    /// </summary>
    static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    /// <summary>
    /// Vtable index on the swap chain object, counted from the IUnknown methods at slots 0 to 2.
    /// </summary>
    const int SWAPCHAIN_GETBUFFER = 9;

    // IUnknown then ID3D11DeviceChild: the texture's parent device.
    const int DEVICECHILD_GETDEVICE = 3;

    const int TEXTURE2D_GETDESC = 10;

    // ID3D11Device: CreateTexture2D is slot 5, GetImmediateContext is slot 40.
    const int DEVICE_CREATETEXTURE2D = 5;
    const int DEVICE_GETIMMEDIATECONTEXT = 40;

    // ID3D11DeviceContext: CopyResource 47, ResolveSubresource 57, Map 14, Unmap 15.
    const int CONTEXT_MAP = 14;
    const int CONTEXT_UNMAP = 15;
    const int CONTEXT_COPYRESOURCE = 47;
    const int CONTEXT_RESOLVESUBRESOURCE = 57;

    /// <summary>
    /// Values written into the texture descriptors in steps 3 and 4 and passed to Map in step 5.
    /// </summary>
    const uint D3D11_USAGE_STAGING = 3;
    const uint D3D11_USAGE_DEFAULT = 0;
    const uint D3D11_CPU_ACCESS_READ = 0x20000;
    const uint D3D11_MAP_READ = 1;

    /// <summary>
    /// The object's first field is its vtable pointer, and the method is read at index times
    /// pointer size. For example, slot 9 on a 64-bit process is read at byte offset 72.
    /// </summary>
    private static T Slot<T>(nint obj, int index) where T : Delegate
    {
        var vtbl = Marshal.ReadIntPtr(obj);
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtbl, index * nint.Size));
    }

    /// <summary>
    /// Copies the current back buffer and queues the BMP write on another thread.
    ///
    /// Returns once the copy is done. Only the file write waits, never the frame.
    /// </summary>
    public static bool Capture(nint swapChain, string bmpPath, out string detail)
    {
        detail = "";
        // A zero swap chain is taken to mean the call is not coming from inside Present.
        if (swapChain == nint.Zero) { detail = "not inside Present — refusing"; return false; }
        if (!SafeMemory.IsReadable(swapChain, nint.Size)) { detail = "swap chain not readable"; return false; }

        nint backBuffer = Marshal.ReadIntPtr(swapChain);
        if (backBuffer == nint.Zero || !SafeMemory.IsReadable(backBuffer, TEXTURE2D_GETDESC * nint.Size))
        { detail = "swap chain vtable not readable"; return false; }

        // Every COM pointer starts at zero so the finally block releases only what was actually
        // obtained, whichever step returned early.
        nint surface = nint.Zero, device = nint.Zero, ctx = nint.Zero, staging = nint.Zero, resolved = nint.Zero;
        // Set between a successful Map and the Unmap, so an exception or a ReadPixels failure
        // still unmaps before staging is released.
        bool mapped = false;
        int w, h;
        byte[] pixels;

        try
        {
            // 1. The back buffer as a texture.
            Guid iid = IID_ID3D11Texture2D;
            // Buffer index 0 is the back buffer. A failure here, or a null surface, ends the
            // capture before anything else is acquired.
            int hr = Slot<GetBufferFn>(swapChain, SWAPCHAIN_GETBUFFER)(swapChain, 0, ref iid, out surface);
            if (hr < 0 || surface == nint.Zero) { detail = $"GetBuffer failed 0x{hr:X8} (DX12 back buffer?)"; return false; }

            // GetDesc returns nothing to check, and desc supplies size, format and sample count
            // for every later step.
            Slot<GetDescFn>(surface, TEXTURE2D_GETDESC)(surface, out var desc);

            // 2. Device and immediate context.
            Slot<GetDeviceFn>(surface, DEVICECHILD_GETDEVICE)(surface, out device);
            // GetDevice and GetImmediateContext hand back referenced pointers, which is why both
            // are released in the finally block.
            if (device == nint.Zero) { detail = "no device"; return false; }
            Slot<GetImmediateContextFn>(device, DEVICE_GETIMMEDIATECONTEXT)(device, out ctx);
            if (ctx == nint.Zero) { detail = "no context"; return false; }

            // 3. MSAA back buffers must be resolved before they can be mapped.
            nint src = surface;
            // A multisampled texture cannot be copied straight into a staging texture, so it is
            // first resolved into a single-sample default-usage copy of the same size and format.
            if (desc.SampleCount > 1)
            {
                var resDesc = desc;
                resDesc.SampleCount = 1;
                resDesc.SampleQuality = 0;
                resDesc.Usage = D3D11_USAGE_DEFAULT;
                resDesc.BindFlags = 0;
                resDesc.CpuAccessFlags = 0;
                resDesc.MiscFlags = 0;

                // The new texture has no bind, CPU or misc flags because it is only a resolve
                // target and a copy source.
                if (Slot<CreateTexture2DFn>(device, DEVICE_CREATETEXTURE2D)(device, ref resDesc, nint.Zero, out resolved) < 0)
                { detail = "resolve texture failed"; return false; }

                Slot<ResolveSubresourceFn>(ctx, CONTEXT_RESOLVESUBRESOURCE)(ctx, resolved, 0, surface, 0, desc.Format);
                src = resolved;
            }

            // 4. Staging copy the CPU can read.
            var stagingDesc = desc;
            stagingDesc.SampleCount = 1;
            stagingDesc.SampleQuality = 0;
            stagingDesc.Usage = D3D11_USAGE_STAGING;
            stagingDesc.BindFlags = 0;
            stagingDesc.CpuAccessFlags = D3D11_CPU_ACCESS_READ;
            stagingDesc.MiscFlags = 0;
            stagingDesc.MipLevels = 1;
            stagingDesc.ArraySize = 1;

            // The staging texture is one single-sample image that the CPU may read.
            if (Slot<CreateTexture2DFn>(device, DEVICE_CREATETEXTURE2D)(device, ref stagingDesc, nint.Zero, out staging) < 0
                || staging == nint.Zero)
            { detail = "staging texture failed"; return false; }

            // CopyResource only queues the copy on the context, and the Map that follows waits for
            // it to finish.
            Slot<CopyResourceFn>(ctx, CONTEXT_COPYRESOURCE)(ctx, staging, src);

            // 5. Map it.
            if (Slot<MapFn>(ctx, CONTEXT_MAP)(ctx, staging, 0, D3D11_MAP_READ, 0, out var m) < 0 || m.Data == nint.Zero)
            { detail = "map failed"; return false; }
            // From here until Unmap the pointer in m.Data is valid.
            mapped = true;

            w = (int)desc.Width;
            h = (int)desc.Height;
            // One 4-byte pixel per texel with no padding. For example, 1920x1080 needs 8,294,400
            // bytes.
            pixels = new byte[w * h * 4];

            // 6. Swizzle out of the mapped surface.
            if (!ReadPixels(m, w, h, desc.Format, pixels, out var fmtNote))
            { detail = fmtNote; return false; }

            // Unmapped right after the conversion, and the flag is cleared so the finally block
            // does not unmap a second time.
            Slot<UnmapFn>(ctx, CONTEXT_UNMAP)(ctx, staging, 0);
            mapped = false;

            detail = $"{w}x{h} {fmtNote}";

            // 7. The file write is the slow part. Never make the frame wait for a disk.
            Task.Run(() =>
            {
                // pixels, w and h are fresh for this call, so the background write uses them alone
                // after Capture has released every GPU object.
                try { WriteBmp(bmpPath, pixels, w, h); }
                catch (Exception ex) { Logger.Info("Shot", "write failed: " + ex.Message); }
            });
            return true;
        }
        catch (Exception ex) { detail = ex.Message; return false; }
        finally
        {
            try { if (mapped) Slot<UnmapFn>(ctx, CONTEXT_UNMAP)(ctx, staging, 0); } catch { }
            // Released after the Unmap above and in reverse order of acquisition.
            if (staging != nint.Zero) Marshal.Release(staging);
            if (resolved != nint.Zero) Marshal.Release(resolved);
            if (ctx != nint.Zero) Marshal.Release(ctx);
            if (device != nint.Zero) Marshal.Release(device);
            if (surface != nint.Zero) Marshal.Release(surface);
        }
    }

    /// <summary>
    /// Writes top-down BGRA with alpha forced to 255. It returns false with a note for any format
    /// it does not handle, so Capture reports that format and writes no file.
    /// </summary>
    static unsafe bool ReadPixels(MappedSubresource m, int w, int h, uint format, byte[] outBgra, out string note)
    {
        note = "fmt" + format;
        byte* src = (byte*)m.Data;

        for (int y = 0; y < h; y++)
        {
            // RowPitch includes driver padding. Never assume w*4.
            byte* row = src + y * (long)m.RowPitch;
            // Output offset uses the compact width. With w = 1920, row 2 starts at byte 15,360
            // whatever the source pitch is.
            int o = y * w * 4;

            // The format is checked inside the row loop. An unknown format returns on the first
            // row, before any pixel is written.
            switch (format)
            {
                case 87:  // DXGI_FORMAT_B8G8R8A8_UNORM
                case 88:  // DXGI_FORMAT_B8G8R8X8_UNORM
                case 91:  // B8G8R8A8_UNORM_SRGB
                case 93:  // B8G8R8X8_UNORM_SRGB
                    note = "BGRA8";
                    for (int x = 0; x < w; x++)
                    {
                        outBgra[o + x * 4 + 0] = row[x * 4 + 0];
                        outBgra[o + x * 4 + 1] = row[x * 4 + 1];
                        outBgra[o + x * 4 + 2] = row[x * 4 + 2];
                        outBgra[o + x * 4 + 3] = 255;
                    }
                    break;

                case 28:  // DXGI_FORMAT_R8G8B8A8_UNORM
                case 29:  // R8G8B8A8_UNORM_SRGB
                    note = "RGBA8";
                    for (int x = 0; x < w; x++)
                    {
                        // RGBA source bytes go out as BGRA by swapping bytes 0 and 2.
                        outBgra[o + x * 4 + 0] = row[x * 4 + 2];
                        outBgra[o + x * 4 + 1] = row[x * 4 + 1];
                        outBgra[o + x * 4 + 2] = row[x * 4 + 0];
                        outBgra[o + x * 4 + 3] = 255;
                    }
                    break;

                case 24:  // DXGI_FORMAT_R10G10B10A2_UNORM
                    note = "R10G10B10A2";
                    for (int x = 0; x < w; x++)
                    {
                        // Red is in the low 10 bits. Each 10-bit channel is shifted right by 2 to
                        // fit a byte, so 1023 becomes 255 and 512 becomes 128.
                        uint px = ((uint*)row)[x];
                        outBgra[o + x * 4 + 2] = (byte)(((px >> 0) & 0x3FF) >> 2);
                        outBgra[o + x * 4 + 1] = (byte)(((px >> 10) & 0x3FF) >> 2);
                        outBgra[o + x * 4 + 0] = (byte)(((px >> 20) & 0x3FF) >> 2);
                        outBgra[o + x * 4 + 3] = 255;
                    }
                    break;

                case 10:  // DXGI_FORMAT_R16G16B16A16_FLOAT
                    note = "RGBA16F";
                    for (int x = 0; x < w; x++)
                    {
                        // Each pixel is four 16-bit halves, 8 bytes, with the alpha half ignored.
                        var p = (ushort*)(row + x * 8);
                        outBgra[o + x * 4 + 2] = ToByte(BitConverter.Int16BitsToHalf((short)p[0]));
                        outBgra[o + x * 4 + 1] = ToByte(BitConverter.Int16BitsToHalf((short)p[1]));
                        outBgra[o + x * 4 + 0] = ToByte(BitConverter.Int16BitsToHalf((short)p[2]));
                        outBgra[o + x * 4 + 3] = 255;
                    }
                    break;

                default:
                    note = $"unsupported back-buffer format {format}";
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clamps to 0..1 and then rounds. For example, 0.5 gives 0.5*255+0.5 = 128, and values above 1
    /// all give 255.
    /// </summary>
    static byte ToByte(Half v)
    {
        float f = (float)v;
        if (f <= 0) return 0;
        if (f >= 1) return 255;
        return (byte)(f * 255f + 0.5f);
    }

    static void WriteBmp(string path, byte[] bgraTopDown, int w, int h)
    {
        int rowBytes = w * 4;          // already 4-byte aligned
        int imgSize = rowBytes * h;

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        using var bw = new BinaryWriter(fs);

        bw.Write((byte)'B'); bw.Write((byte)'M');
        // 54 is the 14 bytes of this file header (2 + 4 + 4 + 4) plus the 40-byte info header
        // written next, so it is both part of the file size and the pixel data offset.
        bw.Write(54 + imgSize);
        bw.Write(0);
        bw.Write(54);

        bw.Write(40);
        bw.Write(w);
        bw.Write(h);               // positive = bottom-up
        // One plane, 32 bits per pixel, compression 0 meaning uncompressed, then the image size,
        // resolution and two zero colour-table counts.
        bw.Write((short)1);
        bw.Write((short)32);
        bw.Write(0);
        bw.Write(imgSize);
        bw.Write(2835); bw.Write(2835);
        bw.Write(0); bw.Write(0);

        // BMP is bottom-up. Flip while writing.
        for (int y = h - 1; y >= 0; y--)
            bw.Write(bgraTopDown, y * rowBytes, rowBytes);
    }

    // ------------------------------------------------------------------ delegates

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetBufferFn(nint self, uint buffer, ref Guid riid, out nint surface);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void GetDeviceFn(nint self, out nint device);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void GetDescFn(nint self, out Texture2DDesc desc);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DFn(nint self, ref Texture2DDesc desc, nint initialData, out nint texture);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void GetImmediateContextFn(nint self, out nint context);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceFn(nint self, nint dst, nint src);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ResolveSubresourceFn(nint self, nint dst, uint dstSub, nint src, uint srcSub, uint format);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapFn(nint self, nint resource, uint sub, uint mapType, uint flags, out MappedSubresource mapped);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapFn(nint self, nint resource, uint sub);

    /// <summary>
    /// Field order matches D3D11_TEXTURE2D_DESC, with its sample description flattened into
    /// SampleCount and SampleQuality, so GetDesc and CreateTexture2D can fill and read it directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Texture2DDesc
    {
        public uint Width, Height, MipLevels, ArraySize, Format;
        public uint SampleCount, SampleQuality, Usage, BindFlags, CpuAccessFlags, MiscFlags;
    }

    /// <summary>
    /// Matches D3D11_MAPPED_SUBRESOURCE. RowPitch is the byte distance between rows that ReadPixels
    /// steps by.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MappedSubresource
    {
        public nint Data;
        public uint RowPitch, DepthPitch;
    }
}
