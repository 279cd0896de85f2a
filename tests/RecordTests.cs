/*
 * Checks InkInfo and MFBase at the byte level. Values set on a record must appear at fixed offsets
 * of m_ptrToStruct after CreatePtrToStruct, and bytes written into the block as native code would
 * must come back through Update or the getters. The tests also pin each record's size, its
 * defaults, and the range and length checks of its setters. WriteString and ReadBytes are shared
 * helpers that ScanTests also uses.
 */
using System.Text;

namespace com.mivolix.pos.driver.Tests
{
    // The records as native code sees them: the bytes at m_ptrToStruct
    public class RecordTests
    {
        // Writes a zero-terminated ANSI string into the block, as native code would.
        internal static void WriteString(IntPtr block, int offset, string value)
        {
            // The explicit "\0" ends the string the way PtrToStringAnsi and the records expect;
            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(value + "\0");
            Marshal.Copy(bytes, 0, block + offset, bytes.Length);
        }

        [Fact]
        public void InkInfoGoesOutAndComesBackThroughTheBlock()
        {
            InkInfo ink = new InkInfo();
            // The block already exists after construction, and CreatePtrToStruct writes into that
            // same block, so the pointer taken here stays valid.
            IntPtr block = ink.m_ptrToStruct;
            Assert.Equal(71, ink.Size);
            ink.InkLevel = 55;
            ink.DateMft = "2612";
            ink.InkType = InkType.RED;
            ink.Model = "CARTRIDGE-R";
            ink.Maker = "MIVOLIX";
            ink.CreatePtrToStruct();
            // Layout traced from these offsets: level at byte 0, date from 1, type at 6, model in
            // 7 to 38, and maker in 39 to 70, which makes 39 + 32 = 71 bytes.
            Assert.Equal(55, Marshal.ReadByte(block, 0));
            Assert.Equal("2612", Marshal.PtrToStringAnsi(block + 1));
            Assert.Equal((byte)InkType.RED, Marshal.ReadByte(block, 6));
            Assert.Equal("CARTRIDGE-R", Marshal.PtrToStringAnsi(block + 7));
            Assert.Equal("MIVOLIX", Marshal.PtrToStringAnsi(block + 39));

            Marshal.WriteByte(block, 0, 9);
            WriteString(block, 1, "0101");
            WriteString(block, 7, "CART");
            WriteString(block, 39, "OTHER MAKER");
            ink.Update();
            Assert.Equal(9, ink.InkLevel);
            Assert.Equal("0101", ink.DateMft);
            Assert.Equal("CART", ink.Model);
            Assert.Equal("OTHER MAKER", ink.Maker);
        }

        [Fact]
        public void InkInfoRefusesWhatDoesNotFitItsRecord()
        {
            InkInfo ink = new InkInfo();
            // The level must be 1 to 100, the date at most 4 characters, and the model and maker
            // at most 31 characters each, which leaves a byte for the terminator in their 32-byte
            // fields.
            Assert.Throws<ArgumentException>(() => ink.InkLevel = 0);
            Assert.Throws<ArgumentException>(() => ink.InkLevel = 101);
            ink.InkLevel = 1;
            ink.InkLevel = 100;
            Assert.Equal(100, ink.InkLevel);

            Assert.Throws<ArgumentException>(() => ink.DateMft = "12345");
            Assert.Throws<ArgumentException>(() => ink.Model = new string('M', 32));
            Assert.Throws<ArgumentException>(() => ink.Maker = new string('M', 32));
            ink.Model = new string('M', 31);
            ink.Maker = new string('M', 31);

            // A shorter value leaves no tail of the longer one behind.
            ink.DateMft = "2612";
            ink.DateMft = "26";
            ink.Model = "AB";
            ink.Maker = "C";
            Assert.Equal("26", ink.DateMft);
            Assert.Equal("AB", ink.Model);
            Assert.Equal("C", ink.Maker);
        }

        [Fact]
        public void MFBaseSettingsReachTheirOffsetsAndResultsComeBack()
        {
            MFBase mf = new MFBase();
            IntPtr block = mf.m_ptrToStruct;
            // A new record is 303 bytes, holds its own size at offset 0, 0x0101 at offset 4 and 2
            // at offset 12, and defaults the error eject at offset 36 to WAIT.
            Assert.Equal(303, mf.Size);
            Assert.Equal(mf.Size, Marshal.ReadInt32(block, 0));
            Assert.Equal(0x0101, Marshal.ReadInt32(block, 4));
            Assert.Equal(2, Marshal.ReadInt32(block, 12));
            Assert.Equal((short)MfEjectType.WAIT, Marshal.ReadInt16(block, 36));

            mf.Timeout = 5000;
            mf.ErrorEject = MfEjectType.EJECT;
            mf.SuccessEject = MfEjectType.WAIT;
            mf.UseNVMemory = MfNVMemory.USE;
            mf.BuzzerHz[MfBuzzerType.SUCCESS] = MfBuzzerHz.LOW;
            mf.BuzzerHz[MfBuzzerType.WARNING] = MfBuzzerHz.HIGH;
            mf.BuzzerCount[MfBuzzerType.ERROR] = MfBuzzerCount.TWO;
            mf.BuzzerCount[MfBuzzerType.WARNING] = MfBuzzerCount.ONE;
            // The 1 written here is overwritten by CreatePtrToStruct, which puts 2 back at offset
            // 12.
            Marshal.WriteInt32(block, 12, 1);
            mf.CreatePtrToStruct();
            // Offsets traced: timeout at 16, error eject at 36 and success eject at 301 as shorts,
            // NV memory at 44, and buzzer Hz and counts in 38 to 40 and 41 to 43 indexed by
            // MfBuzzerType, with 0 where nothing was set.
            Assert.Equal(5000, Marshal.ReadInt32(block, 16));
            Assert.Equal(2, Marshal.ReadInt32(block, 12));
            Assert.Equal((short)MfEjectType.EJECT, Marshal.ReadInt16(block, 36));
            Assert.Equal((short)MfEjectType.WAIT, Marshal.ReadInt16(block, 301));
            Assert.Equal((byte)MfNVMemory.USE, Marshal.ReadByte(block, 44));
            Assert.Equal(new byte[] { 1, 0, 2 }, ReadBytes(block + 38, 3));
            Assert.Equal(new byte[] { 0, 2, 1 }, ReadBytes(block + 41, 3));

            // The getters read the block directly, without Update: NotifyEvent follows the pointer
            // at offset 20 (4321 here, 0 for a null pointer as the next test shows), Ret comes
            // from offset 8 and PortName from offset 45.
            IntPtr eventHandle = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(eventHandle, 4321);
            Marshal.WriteInt32(block, 8, (int)ErrorCode.ERR_NO_DOCUMENT);
            Marshal.WriteIntPtr(block, 20, eventHandle);
            WriteString(block, 45, "COM9");
            Assert.Equal((nint)4321, mf.NotifyEvent);
            Assert.Equal(ErrorCode.ERR_NO_DOCUMENT, mf.Ret);
            Assert.Equal("COM9", mf.PortName);
            Marshal.FreeHGlobal(eventHandle);
        }

        [Fact]
        public void MFBaseRefusesABuzzerTypeOfThreeAndReadsNoNullEvent()
        {
            MFBase mf = new MFBase();
            // The buzzer arrays hold one entry for each of the three types, so index 3 throws.
            Assert.Throws<IndexOutOfRangeException>(() => mf.BuzzerHz[(MfBuzzerType)3] = MfBuzzerHz.LOW);
            Assert.Throws<IndexOutOfRangeException>(() => mf.BuzzerCount[(MfBuzzerType)3] = MfBuzzerCount.ONE);
            Assert.Equal((nint)0, mf.NotifyEvent);
        }

        internal static byte[] ReadBytes(IntPtr from, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(from, bytes, 0, length);
            return bytes;
        }
    }
}
