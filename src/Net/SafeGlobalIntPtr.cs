/*
 * Owns an unmanaged block from Marshal.AllocHGlobal and frees it from Dispose or the finalizer;
 * Interlocked.Exchange on isDisposed lets only the first call free the pointer.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace ElviLor.Enc.Net;

public class SafeGlobalIntPtr : IDisposable
{
    private readonly IntPtr ptr;
    private int isDisposed;

    public SafeGlobalIntPtr(int cb) => ptr = Marshal.AllocHGlobal(cb);

    public SafeGlobalIntPtr(IntPtr cb) => ptr = Marshal.AllocHGlobal(cb);

    /// <summary>
    /// The returned IntPtr stays valid only until disposal.
    /// </summary>
    public static implicit operator IntPtr(SafeGlobalIntPtr? p) => p!.ptr;

    ~SafeGlobalIntPtr() => Dispose(false);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (Interlocked.Exchange(ref isDisposed, 1) == 0)
            Marshal.FreeHGlobal(ptr);
    }
}
