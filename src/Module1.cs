/*
 * Lets native structs carry a lock by keeping a GCHandle to a managed object that Monitor locks
 * on. Call NewMutex first, then pair each vr with a vs on the same thread, then DeleteMutex. The
 * remaining helpers free an HGlobal buffer and swap two structs by value.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Standard;

/// <summary>
///本机互斥体：同一线程可以再次获取
/// </summary>
internal struct Mutex
{
    /// <summary>
    /// Holds a GCHandle turned into an IntPtr, not the lock object itself.
    /// </summary>
    public IntPtr _lock;
}

/// <summary>
///本机辅助函数（托管部分以外）
/// </summary>
internal static unsafe partial class Module1
{
    /// <summary>
    ///生成互斥体
    /// </summary>
    internal static Mutex* NewMutex()
    {
        Mutex* mutex = (Mutex*)NativeMemory.Alloc((nuint)sizeof(Mutex));
        // The handle keeps the lock object alive even though only native memory refers to it.
        mutex->_lock = GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
        return mutex;
    }

    /// <summary>
    ///释放互斥体
    /// </summary>
    internal static void DeleteMutex(Mutex* mutex)
    {
        // The handle must be freed first, because it is read out of the memory freed next.
        GCHandle.FromIntPtr(mutex->_lock).Free();
        NativeMemory.Free(mutex);
    }

    /// <summary>
    ///获取互斥体；没有互斥体时返回false
    /// </summary>
    internal static bool vr(Mutex* mutex)
    {
        if (mutex == null)
        {
            return false;
        }
        // Monitor is reentrant, so a thread that enters twice must call vs twice.
        Monitor.Enter(GCHandle.FromIntPtr(mutex->_lock).Target);
        return true;
    }

    /// <summary>
    ///释放所获取的互斥体
    /// </summary>
    internal static void vs(Mutex* mutex)
    {
        // Monitor.Exit throws if the calling thread does not hold this lock.
        Monitor.Exit(GCHandle.FromIntPtr(mutex->_lock).Target);
    }

    /// <summary>
    ///释放NativeAnsiString的缓冲区
    /// </summary>
    internal static void wk(void* ptr)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }

    /// <summary>
    ///交换两个FdSet
    /// </summary>
    internal static void xc(FdSet* left, FdSet* right)
    {
        // The whole struct is copied through a temporary.
        FdSet tmp = *left;
        *left = *right;
        *right = tmp;
    }

    /// <summary>
    ///交换两个SwapHelper
    /// </summary>
    internal static void sz(SwapHelper* left, SwapHelper* right)
    {
        SwapHelper tmp = *left;
        *left = *right;
        *right = tmp;
    }
}
