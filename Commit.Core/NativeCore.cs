/*
 * Binds managed code to the native commit_core library through P/Invoke, with every entry point
 * using the cdecl convention. Managed string arguments are marshaled as UTF-8 text, and most
 * inputs are JSON documents. Each entry point except ClampOfflineRuntime returns a pointer-sized
 * value rather than a managed string. Callers must convert that value themselves, and StringFree
 * is the only binding that takes such a pointer back.
 */
using System.Runtime.InteropServices;

namespace Commit.Core;

internal static class NativeCore
{
    /// <summary>
    /// The runtime probes platform variants of this bare name, such as a .dll or lib-prefixed .so
    /// file.
    /// </summary>
    private const string Library = "commit_core";
    
    /// <summary>
    /// Returns a raw native pointer, not a string, because nint results are never auto-marshaled.
    /// </summary>
    [DllImport(Library, EntryPoint = "commit_core_version", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint Version();

    [DllImport(Library, EntryPoint = "commit_core_string_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void StringFree(nint pointer);

    [DllImport(Library, EntryPoint = "commit_core_policy_apply", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint PolicyApply(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string stateJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string envelopeJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keysJson);

    /// <summary>
    /// The uint marshals as a 32-bit unsigned value, and the current time travels as RFC 3339 text.
    /// </summary>
    [DllImport(Library, EntryPoint = "commit_core_release_verify", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ReleaseVerify(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string envelopeJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keysJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nowRfc3339,
        uint clientVersion);

    [DllImport(Library, EntryPoint = "commit_core_attestation_verify", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint AttestationVerify(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string envelopeJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keysJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nonce);

    /// <summary>
    /// The long maps to a 64-bit signed native integer, and the uint rollout bucket maps to 32-bit
    /// unsigned.
    /// </summary>
    [DllImport(Library, EntryPoint = "commit_core_update_verify", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint UpdateVerify(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string envelopeJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string keysJson,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string platform,
        long currentBuild,
        uint rolloutBucket);

    /// <summary>
    /// Passes and returns a plain 64-bit value, so no pointer comes back and nothing needs freeing.
    /// </summary>
    [DllImport(Library, EntryPoint = "commit_core_clamp_offline_runtime", CallingConvention = CallingConvention.Cdecl)]
    internal static extern long ClampOfflineRuntime(long seconds);
}
