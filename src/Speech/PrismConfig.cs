/*
 * Holds a version byte and a native window handle as plain fields.
 */
namespace MK11AccessKit.Speech;

internal struct PrismConfig
{
    public byte Version;
    public nint Hwnd;
}
