/*
 * Reads the target of a Windows symbolic link by opening the path itself rather than what it
 * points to. It asks the file system for the reparse data with DeviceIoControl and decodes the
 * print name from the returned buffer. Non-links return null, and other Win32 failures are raised
 * as exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Solid.Common.Win32;

public static class SymLink
{
    private const uint GenericReadAccess = 0x80000000;
    private const uint FileFlagsForOpenReparsePointAndBackupSemantics = 0x02200000; // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT
    private const int IoctlCommandGetReparsePoint = 0x000900a8;
    private const uint OpenExisting = 3;
    private const uint PathNotAReparsePoint = 0x80071126;
    private const uint ShareModeAll = 7;
    private const uint SymLinkTag = 0xA000000C;

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string lpFileName,
        uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
        IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

    private static SafeFileHandle GetFileHandle(string path)
    {
        return CreateFile(path, GenericReadAccess, ShareModeAll, IntPtr.Zero,
            OpenExisting, FileFlagsForOpenReparsePointAndBackupSemantics, IntPtr.Zero);
    }

    public static string? GetTarget(string path)
    {
        ReparseData reparseData;
        using (var fileHandle = GetFileHandle(path))
        {
            if (fileHandle.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            var outBufferSize = Marshal.SizeOf(typeof(ReparseData));
            IntPtr outBuffer = IntPtr.Zero;

            try
            {
                outBuffer = Marshal.AllocHGlobal(outBufferSize);

                var success = DeviceIoControl(
                    fileHandle.DangerousGetHandle(),
                    IoctlCommandGetReparsePoint, IntPtr.Zero, 0,
                    outBuffer, outBufferSize,
                    out var bytesReturned, IntPtr.Zero);
                // The last error is captured straight after the call, before Close can change it.
                var lastError = Marshal.GetHRForLastWin32Error();

                fileHandle.Close();

                if (!success)
                {
                    // A path that is not a reparse point is not an error here; it yields null.
                    if (lastError == unchecked((int)PathNotAReparsePoint))
                        return null;

                    Marshal.ThrowExceptionForHR(lastError);
                }

                reparseData = (ReparseData)Marshal.PtrToStructure(outBuffer, typeof(ReparseData))!;
            }
            finally
            {
                Marshal.FreeHGlobal(outBuffer);
            }
        }

        // Any reparse tag other than SymLinkTag returns null, so other kinds of reparse point are
        // not reported as links.
        if (reparseData.ReparseTag != SymLinkTag)
            return null;

        // PrintNameOffset and PrintNameLength are byte counts into PathBuffer, and the bytes are
        // UTF-16, so a 10-byte print name decodes to 5 characters.
        return Encoding.Unicode.GetString(
            reparseData.PathBuffer,
            reparseData.PrintNameOffset,
            reparseData.PrintNameLength);
    }

    /// <summary>
    /// Field order matches the Windows symbolic-link reparse buffer, where Flags sits between the
    /// name fields and the path bytes. PathBuffer is marshalled inline as a fixed array, so
    /// Marshal.SizeOf covers it and sets the output buffer size.
    /// </summary>
    public struct ReparseData
    {
        private const int MaxUnicodePathLength = 0x800;

        public uint ReparseTag;
        public ushort ReparseDataLength;
        public ushort Reserved;
        public ushort SubstituteNameOffset;
        public ushort SubstituteNameLength;
        public ushort PrintNameOffset;
        public ushort PrintNameLength;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxUnicodePathLength)]
        public byte[] PathBuffer;
    }
}
