using System;

namespace com.mivolix.pos.driver
{
    // ---------------------------------------------------------------------------
    // 構造体基底クラス: the unmanaged block that is handed to the device library
    // ---------------------------------------------------------------------------
    public abstract class Struct
    {
        internal IntPtr m_ptrToStruct;

        public abstract int Size { get; }

        // Copies the unmanaged block back into the managed record.
        internal abstract void Update();

        // Writes the managed record out to the unmanaged block.
        internal abstract void CreatePtrToStruct();
    }
}
