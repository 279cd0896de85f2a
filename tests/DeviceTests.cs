/*
 * Tests the driver's device-wide calls against a device opened on a temporary document file.
 * DeviceTest writes the MICR line and a scanned face into that file, opens the device on it for
 * each test, and closes it and deletes the file on disposal. The tests cover locking, reset, error
 * cancelling, status and its callbacks, ink, battery, presenter, counters, capabilities and direct
 * I/O. Several tests delete the document file partway through so that the device reports that no
 * document is present.
 */
namespace com.mivolix.pos.driver.Tests
{
    // Opens one device of the stand-in on a document file of its own for each test.
    public abstract class DeviceTest : IDisposable
    {
        // The stand-in's status bits
        protected const int ASB_DOCUMENT = 0x01, ASB_LOCKED = 0x02, ASB_ERROR = 0x04, ASB_DRAWER_OPEN = 0x08;

        /// <summary>
        /// Written as the first line of the document file; ScanTests expects the device to read
        /// exactly this text back as the check line.
        /// </summary>
        protected const string MICR_LINE = "T123456789T 0123456789U 0042";
        protected readonly string m_document = Path.GetTempFileName();
        protected readonly int m_handle;

        protected DeviceTest()
        {
            // The file must exist before the open, because its path is passed as the port name.
            File.WriteAllText(m_document, MICR_LINE + "\nscanned face\n");
            m_handle = BiOpenMonPrinter(1, m_document);
        }

        /// <summary>
        /// The result of the close is not checked, so a test that already closed the handle (a
        /// second close gives ERR_HANDLE) still disposes without failing, and File.Delete does not
        /// throw if the test already deleted the file.
        /// </summary>
        public void Dispose()
        {
            BiCloseMonPrinter(m_handle);
            File.Delete(m_document);
        }

        /// <summary>
        /// Asserts that the call succeeds, so Status() must not be used after the handle is closed.
        /// </summary>
        protected int Status()
        {
            Assert.Equal(SUCCESS, BiGetStatus(m_handle, out int asb));
            return asb;
        }
    }

    public class DeviceTests : DeviceTest
    {
        [Fact]
        public void SessionLocksSetsResetsAndCloses()
        {
            // Opening the same document again while it is open gives ERR_OPENED, and an empty port
            // name gives ERR_PARAM; the open returns an int, hence the casts.
            Assert.True(m_handle > 0);
            Assert.Equal((int)ERR_OPENED, BiOpenMonPrinter(1, m_document));
            Assert.Equal((int)ERR_PARAM, BiOpenMonPrinter(1, ""));

            // A second lock on a locked device gives ERR_LOCKED; Unlock releases the lock, and
            // ForceReset also clears a held lock, which the ASB_LOCKED bit confirms.
            Assert.Equal(SUCCESS, BiLockPrinter(m_handle, 1000));
            Assert.Equal(ERR_LOCKED, BiLockPrinter(m_handle, 1000));
            Assert.Equal(ASB_LOCKED, Status() & ASB_LOCKED);
            Assert.Equal(SUCCESS, BiUnlockPrinter(m_handle));
            Assert.Equal(SUCCESS, BiLockPrinter(m_handle, 1000));
            Assert.Equal(SUCCESS, BiForceResetPrinter(m_handle));
            Assert.Equal(0, Status() & ASB_LOCKED);

            // These interval and timeout setters are checked only for success; nothing here reads
            // them back.
            Assert.Equal(SUCCESS, BiSetMonInterval(m_handle, 100, 200));
            Assert.Equal(SUCCESS, BiSetMonEtherInterval(m_handle, 300));
            Assert.Equal(SUCCESS, BiSetDefaultEchoTime(3, 500));
            Assert.Equal(SUCCESS, BiSetEtherEchoTime(m_handle, 3, 500));
            Assert.Equal(SUCCESS, BiSetReadWaitTimeOut(m_handle, 1000));

            // A job without a document leaves the device in error until the error is cancelled.
            IntPtr offline = Marshal.AllocHGlobal(1);
            // Deleting the file first makes the eject fail; the one-byte offline code is then 1
            // until BiCancelError clears both it and the ASB_ERROR bit.
            File.Delete(m_document);
            Assert.Equal(ERR_NO_DOCUMENT, BiEjectSheet(m_handle));
            Assert.Equal(SUCCESS, BiGetOfflineCode(m_handle, offline));
            Assert.Equal(1, Marshal.ReadByte(offline));
            Assert.Equal(SUCCESS, BiCancelError(m_handle));
            Assert.Equal(0, Status() & ASB_ERROR);
            Assert.Equal(SUCCESS, BiGetOfflineCode(m_handle, offline));
            Assert.Equal(0, Marshal.ReadByte(offline));
            Marshal.FreeHGlobal(offline);
            Assert.Equal(SUCCESS, BiResetPrinter(m_handle));

            // The device type byte is expected to be 0x2A; once the handle is closed, both a
            // second close and a status query give ERR_HANDLE.
            Assert.Equal(SUCCESS, BiGetType(m_handle, out byte type, out _, out _, out _));
            Assert.Equal(0x2A, type);
            Assert.Equal(SUCCESS, BiCloseMonPrinter(m_handle));
            Assert.Equal(ERR_HANDLE, BiCloseMonPrinter(m_handle));
            Assert.Equal(ERR_HANDLE, BiGetStatus(m_handle, out _));
        }

        [Fact]
        public void StatusFollowsTheDeviceAndCallsBack()
        {
            // The document bit is set while the file exists; the extended status goes from 0 to 1
            // after BiPreparePaperChange.
            Assert.Equal(ASB_DOCUMENT, Status() & ASB_DOCUMENT);
            Assert.Equal(SUCCESS, BiGetExtendStatus(m_handle, out short extended));
            Assert.Equal(0, extended);
            Assert.Equal(SUCCESS, BiPreparePaperChange(m_handle));
            Assert.Equal(SUCCESS, BiGetExtendStatus(m_handle, out extended));
            Assert.Equal(1, extended);

            // BiGetRealStatus sees the deleted file straight away and clears the document bit.
            File.Delete(m_document);
            Assert.Equal(SUCCESS, BiGetRealStatus(m_handle, out int asb));
            Assert.Equal(0, asb & ASB_DOCUMENT);

            int calledWith = -1;
            string port = null;
            // By the time the registration returns, the callback has already run with the current
            // status and the document path as the port name; cancelling twice gives ERR_NOT_FOUND
            // the second time.
            Assert.Equal(SUCCESS, BiSetStatusBackFunctionEx(m_handle, (status, name) => { calledWith = status; port = name; return 0; }));
            Assert.Equal(Status(), calledWith);
            Assert.Equal(m_document, port);
            Assert.Equal(SUCCESS, BiCancelStatusBack(m_handle));
            Assert.Equal(ERR_NOT_FOUND, BiCancelStatusBack(m_handle));
        }

        [Fact]
        public void InkGoesDownWithUseAndFillsInkInfo()
        {
            // One check print brings the level from 100 to 99, and the ink callback reports 99 as
            // soon as it is registered.
            Assert.Equal(SUCCESS, BiCheckPrint(m_handle, out _));
            Assert.Equal(SUCCESS, BiGetInkStatus(m_handle, out short level));
            Assert.Equal(99, level);
            short calledWith = 0;
            Assert.Equal(SUCCESS, BiSetInkStatusBackFunctionEx(m_handle, (ink, name) => calledWith = ink));
            Assert.Equal(99, calledWith);
            Assert.Equal(SUCCESS, BiCancelInkStatusBack(m_handle));

            // The ink type set chooses the cartridge: the red one was not used.
            InkInfo ink = new InkInfo { InkType = InkType.RED };
            ink.CreatePtrToStruct();
            Assert.Equal(SUCCESS, BiGetInkInformation(m_handle, ink.m_ptrToStruct));
            ink.Update();
            Assert.Equal(100, ink.InkLevel);
            Assert.Equal("2611", ink.DateMft);
            Assert.Equal(InkType.RED, ink.InkType);
            Assert.Equal("SI-CART-R", ink.Model);
            Assert.Equal("STAND-IN INK", ink.Maker);

            // The short is filled with -1 first, so reading 0 afterwards shows that the call wrote
            // it.
            IntPtr cartridges = Marshal.AllocHGlobal(2);
            Marshal.WriteInt16(cartridges, -1);
            Assert.Equal(SUCCESS, BiGetInkCartridgeStatus(m_handle, cartridges));
            Assert.Equal(0, Marshal.ReadInt16(cartridges));
            Marshal.FreeHGlobal(cartridges);
        }

        [Fact]
        public void BatteryPowerAndPresenterReport()
        {
            byte power = 0, battery = 0;
            // The battery callback runs on registration and reports power 1 and a battery level of
            // 100.
            Assert.Equal(SUCCESS, BiSetBatteryStatusBackFunctionEx(m_handle, (p, b, name) => { power = p; battery = b; return 0; }));
            Assert.Equal((1, 100), (power, battery));
            Assert.Equal(SUCCESS, BiCancelBatteryStatusBack(m_handle));

            // Mode 0 sets the time from the ref argument, mode 1 returns it (30 here, after time
            // was cleared to 0), and mode 2 is refused; after BiPowerOff the power byte reads 0.
            byte time = 30;
            Assert.Equal(SUCCESS, BiAutoPowerOffTime(m_handle, 0, ref time));
            time = 0;
            Assert.Equal(SUCCESS, BiAutoPowerOffTime(m_handle, 1, ref time));
            Assert.Equal(30, time);
            Assert.Equal(ERR_PARAM, BiAutoPowerOffTime(m_handle, 2, ref time));
            Assert.Equal(SUCCESS, BiPowerOff(m_handle));
            Assert.Equal(SUCCESS, BiGetBatteryStatus(m_handle, out power, out _));
            Assert.Equal(0, power);

            // presented starts at 9, so the 1 the callback writes after the eject is seen to come
            // from the callback; a second cancel gives ERR_NOT_FOUND.
            byte presented = 9;
            Assert.Equal(SUCCESS, BiSetPresenterTimeOut(m_handle, 10, 0));
            Assert.Equal(SUCCESS, BiEjectSheet(m_handle));
            Assert.Equal(SUCCESS, BiSetPresenterEventBackFunctionEx(m_handle, (code, name) => presented = code));
            Assert.Equal(1, presented);
            Assert.Equal(SUCCESS, BiCancelPresenterEventBack(m_handle));
            Assert.Equal(ERR_NOT_FOUND, BiCancelPresenterEventBack(m_handle));
        }

        [Fact]
        public void PrinterControlCountsItsJobs()
        {
            // After these jobs, counters 1 to 4 each read 1; resetting counter 1 brings it to 0,
            // and counter 0 is refused with ERR_PARAM.
            Assert.Equal(SUCCESS, BiCheckPrint(m_handle, out byte result));
            Assert.Equal(0, result);
            Assert.Equal(SUCCESS, BiStampImprint(m_handle));
            Assert.Equal(SUCCESS, BiEjectSheet(m_handle));
            Assert.Equal(SUCCESS, BiRetractSheet(m_handle));
            Assert.Equal(SUCCESS, BiOpenDrawer(m_handle, 1, 20));
            Assert.Equal(ASB_DRAWER_OPEN, Status() & ASB_DRAWER_OPEN);
            for (byte counter = 1; counter <= 4; counter++)
            {
                Assert.Equal(SUCCESS, BiGetCounter(m_handle, counter, out int count));
                Assert.Equal(1, count);
            }
            Assert.Equal(SUCCESS, BiResetCounter(m_handle, 1));
            Assert.Equal(SUCCESS, BiGetCounter(m_handle, 1, out int printed));
            Assert.Equal(0, printed);
            Assert.Equal(ERR_PARAM, BiGetCounter(m_handle, 0, out _));

            IntPtr buffer = Marshal.AllocHGlobal(64);
            // size is in and out: it goes in as the 64-byte capacity and comes back as the length
            // of capability 7's text, and a capacity of 4 is refused with ERR_BUFFER.
            byte size = 64;
            Assert.Equal(SUCCESS, BiGetPrnCapability(m_handle, 7, ref size, buffer));
            Assert.Equal("ID7 MICR SCAN STAMP DRAWER", Marshal.PtrToStringAnsi(buffer, size));
            size = 4;
            Assert.Equal(ERR_BUFFER, BiGetPrnCapability(m_handle, 7, ref size, buffer));
            Marshal.FreeHGlobal(buffer);
        }

        [Fact]
        public void DirectIOAnswersWhatItIsSent()
        {
            // The device echoes the three-character command; readLen comes back as 4, one more
            // than its length, and a readLen of 3 is refused with ERR_BUFFER.
            IntPtr command = Marshal.StringToHGlobalAnsi("\u001dI1");
            IntPtr buffer = Marshal.AllocHGlobal(16);
            int readLen = 16;
            Assert.Equal(SUCCESS, BiDirectIOEx(m_handle, 3, command, ref readLen, buffer, 1000, true, 0));
            Assert.Equal(4, readLen);
            Assert.Equal("\u001dI1", Marshal.PtrToStringAnsi(buffer));
            readLen = 3;
            Assert.Equal(ERR_BUFFER, BiDirectIOEx(m_handle, 3, command, ref readLen, buffer, 1000, true, 0));

            // BiSendDataFile needs an existing file and gives ERR_NOT_FOUND for a missing one.
            Assert.Equal(SUCCESS, BiSendDataFile(m_handle, m_document));
            Assert.Equal(ERR_NOT_FOUND, BiSendDataFile(m_handle, m_document + ".missing"));

            string sent = m_document + ".cmd", read = m_document + ".read";
            // BiDirectSendRead sends the content of one file and returns the answer both in the
            // buffer, with its length in readLen, and in the read file; a missing input file gives
            // ERR_NOT_FOUND.
            File.WriteAllText(sent, "\u001dI2");
            readLen = 16;
            Assert.Equal(SUCCESS, BiDirectSendRead(m_handle, sent, read, ref readLen, buffer, 1000, false));
            Assert.Equal("\u001dI2", Marshal.PtrToStringAnsi(buffer, readLen));
            Assert.Equal("\u001dI2", File.ReadAllText(read));
            Assert.Equal(ERR_NOT_FOUND, BiDirectSendRead(m_handle, read + ".missing", read, ref readLen, buffer, 1000, false));
            File.Delete(sent);
            File.Delete(read);
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(command);
        }
    }
}
