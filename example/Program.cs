/*
 * Runs one session against the device whose port is named on the command line: it opens the
 * device, prints its status and ink information, runs the MF function, fetches the MICR line, and
 * closes the device. Every call after the open goes through Succeeded, which prints and counts
 * each failure. The exit code is 2 for wrong usage, 1 if the open or any later call fails, and 0
 * otherwise.
 */
using System;
using System.Runtime.InteropServices;
using com.mivolix.pos.driver;
using static com.mivolix.pos.driver.LibWrapper;

// Opens the device on the port given, prints its answers and closes it.
if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <port name; with the stand-in, a document file>");
    return 2;
}
// A negative result is an error code rather than a handle, so it is cast to ErrorCode to print its
// name.
int handle = BiOpenMonPrinter(1, args[0]);
if (handle < 0)
{
    Console.WriteLine($"BiOpenMonPrinter: {(ErrorCode)handle}");
    return 1;
}
int failures = 0;
bool Succeeded(string call, ErrorCode ret)
{
    if (ret != ErrorCode.SUCCESS)
    {
        Console.WriteLine($"{call}: {ret}");
        failures++;
    }
    return ret == ErrorCode.SUCCESS;
}

if (Succeeded("BiGetStatus", BiGetStatus(handle, out int status)))
{
    Console.WriteLine($"status: 0x{status:X}");
}
InkInfo ink = new InkInfo();
// The record is written to its unmanaged block before the call, and Update reads the device's
// answer back afterwards.
ink.CreatePtrToStruct();
if (Succeeded("BiGetInkInformation", BiGetInkInformation(handle, ink.m_ptrToStruct)))
{
    ink.Update();
    Console.WriteLine($"ink: {ink.InkLevel}%, made {ink.DateMft}, {ink.Model} by {ink.Maker}");
}
MFBase mf = new MFBase { Timeout = 3000, SuccessEject = MfEjectType.WAIT };
mf.BuzzerHz[MfBuzzerType.SUCCESS] = MfBuzzerHz.HIGH;
mf.CreatePtrToStruct();
Succeeded("BiSCNMICRFunction", BiSCNMICRFunction(handle, mf.m_ptrToStruct, 1));
mf.Update();
Console.WriteLine($"MF function: Ret {mf.Ret}, port {mf.PortName}");
// size starts as the capacity of the 255-byte buffer and comes back as the length of the line,
// which then bounds PtrToStringAnsi.
byte size = 255;
IntPtr line = Marshal.AllocHGlobal(size);
if (Succeeded("BiMICRRetransmissionCheckData", BiMICRRetransmissionCheckData(handle, ref size, line, out _, out _, 1000)))
{
    Console.WriteLine($"MICR line: {Marshal.PtrToStringAnsi(line, size)}");
}
Marshal.FreeHGlobal(line);
Succeeded("BiCloseMonPrinter", BiCloseMonPrinter(handle));
return failures == 0 ? 0 : 1;
