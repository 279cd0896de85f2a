/*
 * Keeps a managed copy of a packed native MF_Base record and an unmanaged copy of it in a
 * CoTaskMem block. Properties and the two buzzer indexers change only the managed copy.
 * CreatePtrToStruct writes that copy to the block, and Update replaces it with the block's
 * contents. A native result such as Ret therefore shows only after an Update, and unwritten edits
 * are lost by one. The constructor allocates the block, fills defaults, writes them and reads them
 * back.
 */
using System;
using System.Runtime.InteropServices;

namespace com.mivolix.pos.driver
{
    // ---------------------------------------------------------------------------
    // MF構造体クラス
    // ---------------------------------------------------------------------------
    public class MFBase : MF
    {
        /// <summary>
        /// Pack = 1 with sequential layout gives a byte-packed record in declared order. The two
        /// nint fields make its size depend on whether the process is 32-bit or 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct MF_Base
        {
            internal int iSize;

            internal int iVersion;

            internal int iRet;

            internal uint dwNotifyType;

            internal int dwTimeout;

            internal nint lphNotifyEvent;

            internal nint hProgressWnd;

            internal ushort wErrorEject;

            /// <summary>
            /// Each buzzer array has three entries, indexed by MfBuzzerType cast to int. An index
            /// outside 0 to 2 throws IndexOutOfRangeException.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            internal byte[] bBuzzerHz;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            internal byte[] bBuzzerCount;

            internal byte bUseNVMemory;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            internal char[] cPortName;
            internal ushort wSuccessEject;
        }
        private const int MF_BASE_VERSION01 = 0x0101;
        private const int MF_BUZZER_TYPE_MAX = 3;

        private const uint MF_BASE_MESSAGE_NO_MESSAGE = 0x1;
        private const uint MF_BASE_MESSAGE_EVENT = 0x2;

        public BuzzerHzClass BuzzerHz;
        public BuzzerCountClass BuzzerCount;

        //固定部分
        private MF_Base m_Struct;

        public int Version
        {
            get {
                return m_Struct.iVersion;
            }
        }
        public ErrorCode Ret
        {
            get {
                return (ErrorCode)m_Struct.iRet;
            }
        }
        public int Timeout
        {
            get {
                return m_Struct.dwTimeout;
            }
            set {
                m_Struct.dwTimeout = value;
            }
        }

        /// <summary>
        /// Update runs first, so this reads the block's current state but discards any managed
        /// edits not yet written with CreatePtrToStruct. A zero pointer yields zero. Otherwise only
        /// 32 bits are read at that address and widened to nint.
        /// </summary>
        internal nint NotifyEvent
        {
            get {
                Update();
                if (m_Struct.lphNotifyEvent == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                return Marshal.ReadInt32(m_Struct.lphNotifyEvent);
            }
        }

        public MfEjectType ErrorEject
        {
            get {
                return (MfEjectType)m_Struct.wErrorEject;
            }
            set {
                m_Struct.wErrorEject = (ushort)value;
            }
        }

        public MfNVMemory UseNVMemory
        {
            get {
                return (MfNVMemory)m_Struct.bUseNVMemory;
            }
            set {
                m_Struct.bUseNVMemory = (byte)value;
            }
        }

        public string PortName
        {
            get {
                return new string(m_Struct.cPortName).Split('\0', 2)[0];
            }
        }

        public MfEjectType SuccessEject
        {
            get {
                return (MfEjectType)m_Struct.wSuccessEject;
            }
            set {
                m_Struct.wSuccessEject = (ushort)value;
            }
        }

        public override int Size
        {
            get { return Marshal.SizeOf(m_Struct); }
        }

        public MFBase()
        {
            m_ptrToStruct = Marshal.AllocCoTaskMem(Marshal.SizeOf(m_Struct));

            BuzzerHz = new BuzzerHzClass(this);
            BuzzerCount = new BuzzerCountClass(this);
            // new MF_Base() leaves the buzzer and port arrays unset. The read-back by Update at
            // the end creates them at their fixed lengths, and the buzzer indexers and PortName
            // need those arrays.
            m_Struct = new MF_Base();
            m_Struct.iSize = Marshal.SizeOf(m_Struct);
            m_Struct.iVersion = MF_BASE_VERSION01;
            m_Struct.iRet = 0;
            m_Struct.wErrorEject = (ushort)MfEjectType.WAIT;
            m_Struct.dwNotifyType = MF_BASE_MESSAGE_EVENT;
            CreatePtrToStruct();
            Update();
        }

        internal override void Update()
        {
            m_Struct = (MF_Base)Marshal.PtrToStructure(m_ptrToStruct, typeof(MF_Base));
        }

        internal override void CreatePtrToStruct()
        {
            // dwNotifyType is reset to the event mode on every write, so no change to the managed
            // copy can send another notify type to the block.
            m_Struct.dwNotifyType = MF_BASE_MESSAGE_EVENT;
            Marshal.StructureToPtr(m_Struct, m_ptrToStruct, false);
        }

        /// <summary>
        /// Holds the owning MFBase rather than a copy of the struct, so indexing writes straight
        /// into the owner's managed array. The change reaches the block only on the next
        /// CreatePtrToStruct.
        /// </summary>
        public class BuzzerHzClass
        {
            private MFBase mf;
            internal BuzzerHzClass(MFBase mf)
            {
                this.mf = mf;
            }

            public MfBuzzerHz this[MfBuzzerType Type]
            {
                get { return (MfBuzzerHz)mf.m_Struct.bBuzzerHz[(int)Type]; }
                set { mf.m_Struct.bBuzzerHz[(int)Type] = (byte)value; }
            }
        }

        public class BuzzerCountClass
        {
            private MFBase mf;
            internal BuzzerCountClass(MFBase mf)
            {
                this.mf = mf;
            }

            public MfBuzzerCount this[MfBuzzerType Type]
            {
                get { return (MfBuzzerCount)mf.m_Struct.bBuzzerCount[(int)Type]; }
                set { mf.m_Struct.bBuzzerCount[(int)Type] = (byte)value; }
            }
        }
    }
}
