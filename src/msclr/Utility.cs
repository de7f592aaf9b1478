/*
 * Bridges managed code to native code in two parts. marshal_context turns managed strings into
 * native ANSI or UTF-16 buffers: each Marshal call builds a node object that allocates the buffer,
 * writes its address back through a pointer, and joins the context's clean-up list, where it stays
 * until the context is disposed and disposes it. SerialChannel wraps a native host IO object in a
 * status machine: Open scans for the first channel that opens, Wait moves an open channel to
 * CONNECT, Close releases it, and Tick dispatches on the current status. Open, Wait, Close and
 * Tick each return early when Module1.vr(m_mutex) is false and otherwise call Module1.vs(m_mutex)
 * before returning. Dispose closes the channel before deleting the host IO and the mutex.
 */
using IS.CTR.Telbeno;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.VisualC;
using Standard;

namespace msclr
{
    namespace interop
    {
        /// <summary>
        ///用于context_node的内部类
        /// </summary>
        internal class context_node_base
        {
            public context_node_base() { }
            public static bool _Needs_Context = true;
        }

        /// <summary>
        ///用于将托管类型封送到非托管类型的类
        /// </summary>
        internal unsafe partial class marshal_context : IDisposable
        {
            public marshal_context() { }
            /// <summary>
            /// Holds every node made by MarshalAnsi or MarshalUnicode in creation order, keeping
            /// each one reachable until free_new_objects disposes them in that same order.
            /// </summary>
            internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

            /// <summary>
            ///System::String^转换为char*
            /// </summary>
            public unsafe sbyte* MarshalAnsi(string* _from)
            {
                // The NativeAnsiString constructor writes the returned pointer, and the node that
                // owns it stays in _clean_up_list until this context is disposed.
                return marshal_context.AnsiMarshaler.marshal_as(_from, this._clean_up_list);
            }

            public partial class AnsiMarshaler
            {
                public AnsiMarshaler() { }
            }
            /// <summary>
            ///System::String^转换为wchar_t*
            /// </summary>
            public unsafe char* MarshalUnicode(string* _from)
            {
                // Same flow as MarshalAnsi, but with NativeUnicodeString: its buffer comes from
                // Marshal.StringToHGlobalUni and is freed with Marshal.FreeHGlobal when the
                // context is disposed, so the pointer is invalid after Dispose.
                return marshal_context.UnicodeMarshaler.marshal_as(_from, this._clean_up_list);
            }

            public partial class UnicodeMarshaler
            {
                public UnicodeMarshaler() { }
            }
            /// <summary>
            ///释放清理列表中的对象
            /// </summary>
            private void free_new_objects()
            {
                IDisposable disposable;
                object node = null;
                LinkedList<object>.Enumerator enumerator = this._clean_up_list.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    node = enumerator.Current;
                    // Entries that are not IDisposable are skipped; both node types added by the
                    // marshalers implement it.
                    disposable = node as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            /// <summary>
            ///Protected方法，提供Dispose用方法
            /// </summary>
            protected virtual void Dispose(bool needSupress)
            {
                // With false nothing is released; only the public Dispose passes true.
                if (needSupress)
                {
                    this.free_new_objects();
                }
            }
            /// <summary>
            ///实现 IDisposable
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Owns one ANSI copy of a managed string: the constructor allocates it and hands out its
        /// address, and disposal passes the address to Module1.wk unless it is null.
        /// </summary>
        internal unsafe class NativeAnsiString : context_node_base, IDisposable
        {
            /// <summary>
            ///构造函数
            ///从System::String^arg生成指向char的指针
            /// </summary>
            public unsafe NativeAnsiString(sbyte** _to_object, string _from_object)
            {
                // Marshal.StringToHGlobalAnsi returns IntPtr.Zero for a null string, so _ptr is
                // then null and context_node_destructor does nothing.
                this._ptr = (sbyte*)Marshal.StringToHGlobalAnsi(_from_object).ToPointer();
                *_to_object = this._ptr;
            }
            private sbyte* _ptr;

            /// <summary>
            ///Dispose函数
            /// </summary>
            private void cleanup()
            {
                this.context_node_destructor();
            }
            /// <summary>
            ///析构函数
            /// </summary>
            private void context_node_destructor()
            {
                if (this._ptr == null)
                {
                    return;
                }
                Module1.wk(this._ptr);
            }
            /// <summary>
            ///Protected方法，提供Dispose用方法
            /// </summary>
            protected virtual void Dispose(bool needSupress)
            {
                // Both branches end in context_node_destructor, because cleanup only forwards to
                // it.
                if (needSupress)
                {
                    this.cleanup();
                }
                else
                {
                    this.context_node_destructor();
                }
            }
            /// <summary>
            ///实现 IDisposable
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        internal unsafe partial class marshal_context
        {
            public partial class AnsiMarshaler
            {
                /// <summary>
                ///生成NativeAnsiString，加入清理列表
                /// </summary>
                public static sbyte* marshal_as(string* _from, LinkedList<object> _clean_up_list)
                {
                    sbyte* _to;
                    // The constructor writes the buffer address into the local _to through &_to
                    // before the node joins the list; for "ab", _to points at an ANSI buffer
                    // holding those two characters and a terminating zero.
                    _clean_up_list.AddLast(new NativeAnsiString(&_to, *_from));
                    return _to;
                }
            }

            public partial class UnicodeMarshaler
            {
                /// <summary>
                ///生成NativeUnicodeString，加入清理列表
                /// </summary>
                public static char* marshal_as(string* _from, LinkedList<object> _clean_up_list)
                {
                    char* _to;
                    _clean_up_list.AddLast(new NativeUnicodeString(&_to, *_from));
                    return _to;
                }
            }
        }
        /// <summary>
        /// Owns one UTF-16 copy of a managed string in HGlobal memory, which is freed with
        /// Marshal.FreeHGlobal on disposal unless the handle is zero.
        /// </summary>
        internal unsafe class NativeUnicodeString : context_node_base, IDisposable
        {
            /// <summary>
            ///构造函数
            ///从System::String^arg生成指向wchar_t的指针
            /// </summary>
            public unsafe NativeUnicodeString(char** _to_object, string _from_object)
            {
                // StringToHGlobalUni copies the string as UTF-16 with a terminating null, and for
                // a null string _ip is IntPtr.Zero, which the destructor skips.
                this._ip = Marshal.StringToHGlobalUni(_from_object);
                *_to_object = (char*)this._ip.ToPointer();
            }
            IntPtr _ip;
            /// <summary>
            ///Dispose()
            /// </summary>
            private void cleanup()
            {
                this.context_node_destructor();
            }
            private void context_node_destructor()
            {
                if (this._ip == IntPtr.Zero)
                {
                    return;
                }
                Marshal.FreeHGlobal(this._ip);
            }
            /// <summary>
            ///Dispose(bool)
            /// </summary>
            protected virtual void Dispose(bool needSupress)
            {
                if (needSupress)
                {
                    this.cleanup();
                }
                else
                {
                    this.context_node_destructor();
                }
            }
            /// <summary>
            ///Dispose()
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}

namespace IS.CTR.Telbeno
{
    /// <summary>
    ///与シリアル通信的.NET托管类
    /// </summary>
    public unsafe partial class SerialChannel : IDisposable
    {
        /// <summary>
        ///状态
        /// </summary>
        public enum Status : int
        {
            CONNECT = 4,///<与游戏的连接完成
            OPEN = 3,///<正在连接
            CLOSING = 2,///<正在关闭
            CLOSE = 1,///<未打开
            NONE = 0,  ///<未确定
        }

        /// <summary>
        ///构造函数
        /// </summary>
        public SerialChannel()
        {
            // An m_channel of -1 marks that no channel is open, which Close tests before calling
            // CloseChannel; the mutex and host IO stay null until Open creates them.
            this.m_mutex = null;
            this.m_hostIo = null;
            this.m_status = Status.NONE;
            this.m_id = 0;
            this.m_channel = -1;
            this.m_partnerDll = null;
        }
        /// <summary>
        ///<返回连接状态
        /// </summary>
        public Status GetStatus()
        {
            return this.m_status;
        }
        /// <summary>
        ///<返回ID的取得
        /// </summary>
        public uint GetID()
        {
            // The id comes from the non-negative value Module1.OpenChannel returned for the
            // channel that Open found, and stays 0 until then.
            return this.m_id;
        }
        /// <summary>
        ///Dispose用的清理处理
        /// </summary>
        private void cleanup()
        {
            this.Finalize_();
        }
        /// <summary>
        ///（被System.IDisposable的Dispose调用）
        /// </summary>
        protected virtual void Dispose(bool needSupress)
        {
            // Only the true path runs Finalize_; the false path releases nothing.
            if (needSupress)
            {
                this.cleanup();
            }
        }
        /// <summary>
        ///System.IDisposable::Dispose
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Created lazily by Open and deleted by Finalize_; it is passed to vr and vs around each
        /// status change.
        /// </summary>
        private Mutex* m_mutex;

        /// <summary>
        /// Created lazily by Open and passed to every native channel call; Finalize_ deletes it
        /// only after Close has used it.
        /// </summary>
        private CCTRHostIO* m_hostIo;

        private Status m_status;

        private uint m_id;

        private int m_channel;

        private HINSTANCE__* m_partnerDll;

        /// <summary>
        /// Number of channels Open probes, from 0 through FIND_MAX - 1.
        /// </summary>
        private static int FIND_MAX;

        /// <summary>
        /// Milliseconds that Close sleeps after closing a channel.
        /// </summary>
        private static int SLEEP_TIME;

        /// <summary>
        ///static ctor
        /// </summary>
        static SerialChannel()
        {
            SLEEP_TIME = 30;
            FIND_MAX = 16;
        }
    }

    public unsafe partial class SerialChannel
    {
        /// <summary>
        ///判断对象DLL是否为CTR用DLL
        /// </summary>
        /// <returns>不是CTR用DLL时返回false</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsCTRDll()
        {
            bool result;
            CISCTRDLL* iscdll;
            // Returns true only when the host IO reports DLLType.ISCTRDLL, vk yields a non-null
            // CISCTRDLL pointer, and uv on that pointer is non-zero; the first check that fails
            // makes the result false.
            if (Module1.vj(m_hostIo) != DLLType.ISCTRDLL)
            {
                result = false;
            }
            else
            {
                iscdll = Module1.vk(m_hostIo);
                if (iscdll == null)
                {
                    result = false;
                }
                else if (Module1.uv(iscdll) == 0)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
            }
            return result;
        }
    }

    public unsafe partial class SerialChannel
    {
        /// <summary>
        ///<channel确立通信等待连接
        /// <returns>连接时返回true</returns>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Wait()
        {
            bool result;
            int iResult;
            if (!Module1.vr(m_mutex))
            {
                result = false;
            }
            else
            {
                // A positive result marks CONNECT, and a negative one closes the channel. Zero
                // leaves the status at OPEN, so the next Tick calls Wait again: for example, vf
                // returning 0 keeps OPEN and returns false.
                iResult = Module1.vf(m_hostIo, m_channel, 1);
                if (iResult > 0)
                {
                    m_status = Status.CONNECT;
                    Module1.vs(m_mutex);
                    result = true;
                }
                else
                {
                    if (iResult < 0)
                    {
                        Close();
                    }
                    Module1.vs(m_mutex);
                    result = false;
                }
            }
            return result;
        }
    }

    public unsafe partial class SerialChannel
    {
        /// <summary>
        ///（Open()之后调用）执行完的处理
        /// </summary>
        public void Tick()
        {
            if (!Module1.vr(m_mutex))
            {
                return;
            }
            // NONE and CONNECT take no action, so a connected channel is left as it is and a
            // status of NONE is not advanced by Tick.
            switch (m_status)
            {
                case Status.CLOSE:
                    Open();
                    break;
                case Status.OPEN:
                    Wait();
                    break;
                case Status.CLOSING:
                    Close();
                    break;
            }
            Module1.vs(m_mutex);
        }
    }

    public unsafe partial class SerialChannel
    {
        /// <summary>
        ///打开channel（找第一个空的channel）
        /// <returns>打开时返回true</returns>
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Open()
        {
            bool result = false;
            if (m_mutex == null)
            {
                // m_mutex must exist before vr is called, so the first Open creates it and later
                // calls reuse it.
                m_mutex = Module1.NewMutex();
            }
            if (!Module1.vr(m_mutex))
            {
                return false;
            }
            if (m_hostIo == null)
            {
                m_hostIo = Module1.NewHostIo();
            }
            // When no channel opens, the status is CLOSE so that the next Tick tries again.
            m_status = Status.CLOSE;
            // Keeps the first channel whose OpenChannel id is non-negative: if channel 0 gives -1
            // and channel 1 gives 7, m_channel is 1, m_id is 7 and the status becomes OPEN.
            for (int channel = 0; channel < FIND_MAX; channel++)
            {
                int id = Module1.OpenChannel(m_hostIo, channel);
                if (id >= 0)
                {
                    m_channel = channel;
                    m_id = (uint)id;
                    m_status = Status.OPEN;
                    result = true;
                    break;
                }
            }
            // Reached on both the found and not-found paths, so vs follows every vr that succeeded
            // in Open.
            Module1.vs(m_mutex);
            return result;
        }

        /// <summary>
        ///关闭channel
        /// </summary>
        public void Close()
        {
            if (!Module1.vr(m_mutex))
            {
                return;
            }
            // Skipped when no channel is open, so Close on a closed channel only sets CLOSE,
            // without sleeping.
            if (m_channel >= 0)
            {
                Module1.CloseChannel(m_hostIo, m_channel);
                m_channel = -1;
                // Gives the device time to let go of the channel before it is opened again.
                System.Threading.Thread.Sleep(SLEEP_TIME);
            }
            m_status = Status.CLOSE;
            Module1.vs(m_mutex);
        }

        /// <summary>
        ///关闭channel，释放host IO和mutex
        /// </summary>
        private void Finalize_()
        {
            // Close runs first because it still needs m_hostIo and m_mutex. Each pointer is then
            // set to null, so a later Open creates it again and a second Finalize_ does not delete
            // it twice.
            Close();
            if (m_hostIo != null)
            {
                Module1.DeleteHostIo(m_hostIo);
                m_hostIo = null;
            }
            if (m_mutex != null)
            {
                Module1.DeleteMutex(m_mutex);
                m_mutex = null;
            }
        }
    }

    public unsafe partial class SerialChannel
    {
        /// <summary>
        ///check对象DLL是否允许合法使用本DLL
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsAuthorized()
        {
            bool result;
            // The || short-circuits: when ISCDAuth_ResetAuthorization returns 0,
            // ISCDAuth_IsAuthorized is not called and the result is false.
            if (Module1.ISCDAuth_ResetAuthorization() == 0 || Module1.ISCDAuth_IsAuthorized(0) == 0)
            {
                result = false;
            }
            else
            {
                result = true;
            }
            return result;
        }
    }
}

namespace Standard {
    /// <summary>
    /// Swap passes both SwapHelper pointers unchanged to Module1.sz.
    /// </summary>
    [Microsoft.VisualC.MiscellaneousBits(64)]
    [NativeCppClass]
    [DebugInfoInPDB]
    internal unsafe struct SwapHelper {
        [SpecialName]
        public static void Swap(SwapHelper* left, SwapHelper* right)
        {
            Module1.sz(left,right);
        }
    }
}
