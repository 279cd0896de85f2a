/*
 * Keeps a managed copy of a packed native ink-information record next to an unmanaged copy held in
 * a CoTaskMem block, and moves data between the two on request. Property setters change only the
 * managed copy. CreatePtrToStruct writes that copy out to the block, and Update replaces it with
 * whatever the block holds, so any edit not yet written is lost by an Update. The constructor
 * allocates the block, sets defaults, writes them out and reads them back.
 */
using System;
using System.Runtime.InteropServices;

namespace com.mivolix.pos.driver
{
    // インク情報クラス
    public class InkInfo : Struct
    {
        /// <summary>
        /// Pack = 1 with sequential layout keeps the fields in declared order with no padding, so
        /// the layout matches a byte-packed native record field for field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct STINKINFO
        {
            internal byte cInkLevel;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            internal char[] szDateMft;

            internal byte cInkType;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            internal char[] szModel;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            internal char[] szMaker;
        }

        private const int INK_LEVEL_MIN = 1;
        private const int INK_LEVEL_MAX = 100;

        private STINKINFO m_Struct;

        public byte InkLevel
        {
            get { return m_Struct.cInkLevel; }
            set {
                // Accepts 1 to 100 inclusive. A value of 0 or 101 throws ArgumentException and
                // leaves the stored level unchanged.
                if (value < INK_LEVEL_MIN | INK_LEVEL_MAX < value)
                {
                    throw new ArgumentException();
                }
                m_Struct.cInkLevel = value;
            }
        }
        public string DateMft
        {
            // The string ends at the first zero character, as native code reads it.
            get { return new string(m_Struct.szDateMft).Split('\0', 2)[0]; }
            set {
                Array srcArray = value.ToCharArray();
                // The length must stay below the array length so that a terminating zero remains.
                // For the 5-element date that allows at most 4 characters, so a 5-character value
                // throws.
                if (srcArray.GetLength(0) >= m_Struct.szDateMft.GetLength(0))
                {
                    throw new ArgumentException();
                }
                // Clearing first zeroes any tail that a longer earlier value left behind.
                Array.Clear(m_Struct.szDateMft, 0, m_Struct.szDateMft.Length);
                srcArray.CopyTo(m_Struct.szDateMft, 0);
            }
        }
        public InkType InkType
        {
            get { return (InkType)m_Struct.cInkType; }
            set { m_Struct.cInkType = (byte)value; }
        }
        public string Model
        {
            get { return new string(m_Struct.szModel).Split('\0', 2)[0]; }
            set {
                Array srcArray = value.ToCharArray();
                // The same rule applies with 32 elements, so Model and Maker each take at most 31
                // characters.
                if (srcArray.GetLength(0) >= m_Struct.szModel.GetLength(0))
                {
                    throw new ArgumentException();
                }
                Array.Clear(m_Struct.szModel, 0, m_Struct.szModel.Length);
                srcArray.CopyTo(m_Struct.szModel, 0);
            }
        }
        public string Maker
        {
            get { return new string(m_Struct.szMaker).Split('\0', 2)[0]; }
            set {
                Array srcArray = value.ToCharArray();
                if (srcArray.GetLength(0) >= m_Struct.szMaker.GetLength(0))
                {
                    throw new ArgumentException();
                }
                Array.Clear(m_Struct.szMaker, 0, m_Struct.szMaker.Length);
                srcArray.CopyTo(m_Struct.szMaker, 0);
            }
        }
        public override int Size
        {
            get { return Marshal.SizeOf(m_Struct); }
        }

        public InkInfo()
        {
            m_ptrToStruct = Marshal.AllocCoTaskMem(Marshal.SizeOf(m_Struct));
            // new STINKINFO() leaves the char arrays unset. The read-back in Update at the end of
            // the constructor creates them at their fixed lengths, and the string setters depend
            // on those lengths.
            m_Struct = new STINKINFO();
            m_Struct.cInkLevel = INK_LEVEL_MIN;
            m_Struct.cInkType = (byte)InkType.BLACK;
            CreatePtrToStruct();
            Update();
        }

        internal override void Update()
        {
            m_Struct = (STINKINFO)Marshal.PtrToStructure(m_ptrToStruct, typeof(STINKINFO));
        }
        internal override void CreatePtrToStruct()
        {
            Marshal.StructureToPtr(m_Struct, m_ptrToStruct, false);
        }
    }
}
