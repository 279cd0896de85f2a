/*
 * Tests the MICR reader, the scanner, the combined MF function and image storage on the per-test
 * device from DeviceTest. m_block is one unmanaged buffer per test: read-back registrations get
 * pointers into it for size, status, detail and data, and the device writes through those pointers
 * when a read runs. Several calls take a buffer size that comes back as the length used, and a
 * size that is too small is refused with ERR_BUFFER. Deleting the document file makes reads fail
 * with ERR_NO_DOCUMENT.
 */
namespace com.mivolix.pos.driver.Tests
{
    public class ScanTests : DeviceTest
    {
        // Size, status and detail at the start of the block, the buffer from offset 8
        private readonly IntPtr m_block = Marshal.AllocHGlobal(264);

        [Fact]
        public void MicrReadsTheCheckLineAndCallsBack()
        {
            Assert.Equal(SUCCESS, BiMICRCleaning(m_handle));
            Assert.Equal(SUCCESS, BiMICRSelectDataHandling(m_handle, 1, 1, 1));
            Assert.Equal(SUCCESS, BiMICRLoadCheck(m_handle));
            // After the check is loaded, the MICR status reads 1.
            Assert.Equal(SUCCESS, BiMICRGetStatus(m_handle, out byte status));
            Assert.Equal(1, status);

            string port = null;
            ReadCallback back = name => { port = name; return 0; };
            // Byte 0 holds the capacity of 64 for the read-back and comes back as the line length;
            // the data goes to offset 8, the status to 1 and the detail to 2.
            Marshal.WriteByte(m_block, 64);
            Assert.Equal(SUCCESS, BiMICRSetReadBackFunctionEx(m_handle, back, m_block, m_block + 8, m_block + 1, m_block + 2));
            Assert.Equal(SUCCESS, BiMICRReadCheck(m_handle, 0, 10));
            Assert.Equal(m_document, port);
            Assert.Equal(MICR_LINE, Marshal.PtrToStringAnsi(m_block + 8, Marshal.ReadByte(m_block)));
            Assert.Equal(SUCCESS, BiMICRCancelReadBack(m_handle));
            // Keeps the delegate reachable until after the read-back is cancelled, so it cannot be
            // collected while it is registered.
            GC.KeepAlive(back);

            byte size = 64;
            // Retransmission returns the stored line's length with status 3, and a size of 4 is
            // refused.
            Assert.Equal(SUCCESS, BiMICRRetransmissionCheckData(m_handle, ref size, m_block + 8, out status, out _, 1000));
            Assert.Equal((MICR_LINE.Length, 3), (size, status));
            size = 4;
            Assert.Equal(ERR_BUFFER, BiMICRRetransmissionCheckData(m_handle, ref size, m_block + 8, out _, out _, 1000));
            Assert.Equal(SUCCESS, BiMICRCancelWaitCheckInsertion(m_handle));
            Assert.Equal(SUCCESS, BiMICREjectCheck(m_handle));
            File.Delete(m_document);
            Assert.Equal(ERR_NO_DOCUMENT, BiMICRReadCheck(m_handle, 0, 10));
        }

        [Fact]
        public void ScannerKeepsItsSettingsAndImages()
        {
            Assert.Equal(SUCCESS, BiSCNClumpPaper(m_handle));
            Assert.Equal(SUCCESS, BiSCNGetClumpStatus(m_handle, out byte clumped));
            Assert.Equal(1, clumped);
            Assert.Equal(SUCCESS, BiSCNSetCroppingArea(m_handle, 2, 1, 2, 3, 4));
            ushort areas = 16;
            // areas goes in as the capacity and comes back as 5: crop area 2's id followed by its
            // four values; deleting the area a second time gives ERR_NOT_FOUND.
            Assert.Equal(SUCCESS, BiSCNGetCroppingArea(m_handle, ref areas, m_block));
            Assert.Equal(new byte[] { 2, 1, 2, 3, 4 }, RecordTests.ReadBytes(m_block, areas));
            Assert.Equal(SUCCESS, BiSCNDeleteCroppingArea(m_handle, 2));
            Assert.Equal(ERR_NOT_FOUND, BiSCNDeleteCroppingArea(m_handle, 2));

            Assert.Equal(SUCCESS, BiSCNSetImageFormat(m_handle, 3));
            Assert.Equal(SUCCESS, BiSCNSetImageQuality(m_handle, 8, -5, 1, 2));
            Assert.Equal(SUCCESS, BiSCNSetScanArea(m_handle, 10, 20, 110, 120));
            Assert.Equal(SUCCESS, BiSCNSelectScanFace(m_handle, 1));
            Assert.Equal(SUCCESS, BiSCNSelectScanUnit(m_handle, 1));
            Assert.Equal(SUCCESS, BiSCNGetImageFormat(m_handle, out byte format));
            Assert.Equal(SUCCESS, BiSCNGetImageQuality(m_handle, out byte depth, out sbyte threshold, out byte color, out byte option));
            Assert.Equal(SUCCESS, BiSCNGetScanArea(m_handle, out byte x0, out byte y0, out byte x1, out byte y1));
            // Each setting reads back exactly as set, and the prescan reports result 0 with the
            // threshold of -5 set earlier.
            Assert.Equal((3, 8, -5, 1, 2, 10, 20, 110, 120), (format, depth, threshold, color, option, x0, y0, x1, y1));
            Assert.Equal(SUCCESS, BiSCNPreScan(m_handle, out byte result, out threshold));
            Assert.Equal((0, -5), (result, threshold));

            // The read-back gets the image: the document, then the extra data
            byte[] image = File.ReadAllBytes(m_document);
            string port = null;
            ReadCallback back = name => { port = name; return 0; };
            // Here the header differs from the MICR test: an int size of 256 at 0, pointers to
            // bytes 4, 5 and 6, and byte 7 holding 9, which is passed to BiSCNReadImage as extra
            // data; the status byte comes back as 100.
            Marshal.WriteInt32(m_block, 256);
            Marshal.WriteByte(m_block, 7, 9);
            Assert.Equal(SUCCESS, BiSCNSetReadBackFunctionEx(m_handle, back, m_block, m_block + 8, m_block + 4, m_block + 5, m_block + 6));
            Assert.Equal(SUCCESS, BiSCNGetImageRemainingCapacity(m_handle, out int capacity));
            Assert.Equal(SUCCESS, BiSCNReadImage(m_handle, 7, 0, 0, 1, m_block + 7, 1));
            Assert.Equal(m_document, port);
            Assert.Equal(100, Marshal.ReadByte(m_block, 4));
            Assert.Equal([.. image, 9], RecordTests.ReadBytes(m_block + 8, Marshal.ReadInt32(m_block)));
            Assert.Equal(SUCCESS, BiSCNCancelReadBack(m_handle));
            GC.KeepAlive(back);
            Assert.Equal(SUCCESS, BiSCNGetImageRemainingCapacity(m_handle, out int left));
            // Storing the image uses its length plus the one extra byte of capacity, and deleting
            // it restores the full capacity.
            Assert.Equal(capacity - image.Length - 1, left);

            int size = 256;
            // The retransmitted image is again the document plus one byte, and the list then holds
            // one entry, image 7, as a short.
            Assert.Equal(SUCCESS, BiSCNRetransmissionImage(m_handle, 7, ref size, m_block, out _, out _, out _, 1000));
            Assert.Equal(image.Length + 1, size);
            size = 4;
            Assert.Equal(ERR_BUFFER, BiSCNRetransmissionImage(m_handle, 7, ref size, m_block, out _, out _, out _, 1000));
            ushort count = 4;
            Assert.Equal(SUCCESS, BiSCNGetImageList(m_handle, ref count, m_block));
            Assert.Equal((1, 7), (count, Marshal.ReadInt16(m_block)));
            Assert.Equal(SUCCESS, BiSCNDeleteImage(m_handle, 7));
            Assert.Equal(ERR_NOT_FOUND, BiSCNDeleteImage(m_handle, 7));
            Assert.Equal(SUCCESS, BiSCNGetImageRemainingCapacity(m_handle, out left));
            Assert.Equal(capacity, left);
        }

        [Fact]
        public void MfFunctionWritesItsResultIntoTheRecord()
        {
            MFBase mf = new MFBase { Timeout = 3000, SuccessEject = MfEjectType.WAIT, UseNVMemory = MfNVMemory.USE };
            mf.BuzzerHz[MfBuzzerType.SUCCESS] = MfBuzzerHz.HIGH;
            mf.BuzzerCount[MfBuzzerType.SUCCESS] = MfBuzzerCount.ONE;
            mf.CreatePtrToStruct();
            // The function writes Ret, PortName and a NotifyEvent of 0x4000 plus the handle into
            // the record, and it counts on counter 5; cancelling with EJECT counts one eject on
            // counter 3.
            Assert.Equal(SUCCESS, BiSCNMICRFunction(m_handle, mf.m_ptrToStruct, 1));
            mf.Update();
            Assert.Equal(SUCCESS, mf.Ret);
            Assert.Equal(m_document, mf.PortName);
            Assert.Equal(0x4000 + m_handle, mf.NotifyEvent);
            Assert.Equal(SUCCESS, BiGetCounter(m_handle, 5, out int read));
            Assert.Equal(1, read);
            Assert.Equal(SUCCESS, BiSCNMICRCancelFunction(m_handle, (ushort)MfEjectType.EJECT));
            Assert.Equal(SUCCESS, BiGetCounter(m_handle, 3, out int ejected));
            Assert.Equal(1, ejected);

            File.Delete(m_document);
            // Without a document, the call fails and also writes the failure into Ret; a size
            // field of 295 instead of 303 is refused with ERR_PARAM.
            Assert.Equal(ERR_NO_DOCUMENT, BiSCNMICRFunction(m_handle, mf.m_ptrToStruct, 1));
            mf.Update();
            Assert.Equal(ERR_NO_DOCUMENT, mf.Ret);
            Marshal.WriteInt32(mf.m_ptrToStruct, 295);
            Assert.Equal(ERR_PARAM, BiSCNMICRFunction(m_handle, mf.m_ptrToStruct, 1));
        }

        [Fact]
        public void ImageStorageFindsTheLastScanByItsKeys()
        {
            Assert.Equal(SUCCESS, BiESCNEnable(1));
            Assert.Equal(SUCCESS, BiESCNSetAutoSize(m_handle, 1));
            Assert.Equal(SUCCESS, BiESCNSetCutSize(m_handle, 500));
            Assert.Equal(SUCCESS, BiESCNSetDocumentSize(m_handle, 800, 400));
            Assert.Equal(SUCCESS, BiESCNSetRotate(m_handle, 2));
            Assert.Equal(SUCCESS, BiESCNGetAutoSize(m_handle, out byte autoSize));
            Assert.Equal(SUCCESS, BiESCNGetCutSize(m_handle, out ushort cutSize));
            Assert.Equal(SUCCESS, BiESCNGetDocumentSize(m_handle, out ushort width, out ushort height));
            Assert.Equal(SUCCESS, BiESCNGetRotate(m_handle, out byte rotate));
            // Each ESCN setting reads back as set.
            Assert.Equal((1, 500, 800, 400, 2), (autoSize, cutSize, width, height, rotate));

            Assert.Equal(SUCCESS, BiESCNGetMaxCropAreas(m_handle, out byte areas));
            // Crop area number areas is accepted and areas + 1 is refused; storing fails with
            // ERR_NOT_FOUND until BiSCNReadImage has scanned, and crop area 1, which is not
            // defined here, is refused.
            Assert.Equal(SUCCESS, BiESCNDefineCropArea(m_handle, areas, 0, 0, 100, 50));
            Assert.Equal(ERR_PARAM, BiESCNDefineCropArea(m_handle, (byte)(areas + 1), 0, 0, 100, 50));
            Assert.Equal(ERR_NOT_FOUND, BiESCNStoreImage(m_handle, 10, "F1", "T1", areas));
            Assert.Equal(SUCCESS, BiSCNReadImage(m_handle, 1, 0, 0, 0, 0, 1));
            Assert.Equal(SUCCESS, BiESCNStoreImage(m_handle, 10, "F1", "T1", areas));
            Assert.Equal(SUCCESS, BiESCNStoreImage(m_handle, 11, "F2", "T2", areas));
            Assert.Equal(ERR_PARAM, BiESCNStoreImage(m_handle, 12, "F3", "T3", 1));
            Assert.Equal(SUCCESS, BiESCNGetRemainingImages(m_handle, out byte remaining));

            int size = 256;
            // Either key finds the stored scan, whose bytes equal the document file; clear mode 1
            // removes image 10 and mode 0 removes the rest, so the remaining count rises by the
            // two images stored.
            Assert.Equal(SUCCESS, BiESCNRetrieveImage(m_handle, 0, null, "T2", ref size, m_block));
            Assert.Equal(File.ReadAllBytes(m_document), RecordTests.ReadBytes(m_block, size));
            size = 256;
            Assert.Equal(SUCCESS, BiESCNRetrieveImage(m_handle, 0, "F1", null, ref size, m_block));
            Assert.Equal(SUCCESS, BiESCNClearImage(m_handle, 1, 10, null, null));
            Assert.Equal(ERR_NOT_FOUND, BiESCNRetrieveImage(m_handle, 10, null, null, ref size, m_block));
            Assert.Equal(SUCCESS, BiESCNClearImage(m_handle, 0, 0, null, null));
            Assert.Equal(SUCCESS, BiESCNGetRemainingImages(m_handle, out byte empty));
            Assert.Equal(remaining + 2, empty);
        }
    }
}
