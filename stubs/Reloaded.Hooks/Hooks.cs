// Stand-in for the hooking library (Reloaded.Hooks and Reloaded.Hooks.Definitions), which no
// package registry here serves. Only the members the mod calls exist. A real hook patches the
// code at an address; here the stand-in game calls each of its functions through Engine.Target,
// so a hook created on address A receives every call the game makes to A while it is enabled.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace Reloaded.Hooks.Definitions
{
    public interface IReloadedHooks
    {
        IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress) where TFunction : Delegate;
    }

    public interface IHook<TFunction>
    {
        /// <summary>Calls the function that was at the address before the hook.</summary>
        TFunction OriginalFunction { get; }

        IHook<TFunction> Activate();

        void Enable();

        void Disable();
    }
}

namespace Reloaded.Hooks
{
    public sealed class ReloadedHooks : IReloadedHooks
    {
        public static ReloadedHooks Instance { get; } = new();

        public IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress) where TFunction : Delegate
            => new Hook<TFunction>(function, functionAddress);
    }

    /// <summary>
    /// Address to current target. An address nobody registered is its own function (a native
    /// function such as the d3d11 stand-in's Present); the stand-in game registers the managed
    /// functions that stand at its image addresses.
    /// </summary>
    public static class Engine
    {
        static readonly ConcurrentDictionary<long, nint> Originals = new();
        static readonly ConcurrentDictionary<long, nint> Current = new();

        public static void Register(long address, nint function) => Originals[address] = function;

        public static nint Original(long address) => Originals.TryGetValue(address, out var f) ? f : (nint)address;

        public static nint Target(long address) => Current.TryGetValue(address, out var f) ? f : Original(address);

        internal static void Route(long address, nint target) => Current[address] = target;

        internal static void Unroute(long address) => Current.TryRemove(address, out _);

        /// <summary>True while a hook sends the calls at the address elsewhere.</summary>
        public static bool IsHooked(long address) => Current.ContainsKey(address);
    }

    sealed class Hook<TFunction> : IHook<TFunction> where TFunction : Delegate
    {
        readonly TFunction _detour; // kept alive for as long as the native pointer to it is used
        readonly nint _detourPtr;
        readonly long _address;
        bool _active;

        public Hook(TFunction detour, long address)
        {
            _detour = detour;
            _detourPtr = Marshal.GetFunctionPointerForDelegate(detour);
            _address = address;
            OriginalFunction = Marshal.GetDelegateForFunctionPointer<TFunction>(Engine.Original(address));
        }

        public TFunction OriginalFunction { get; }

        public IHook<TFunction> Activate()
        {
            _active = true;
            Enable();
            return this;
        }

        public void Enable()
        {
            if (_active) Engine.Route(_address, _detourPtr);
        }

        public void Disable() => Engine.Unroute(_address);
    }
}
