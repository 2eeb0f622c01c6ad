/*
 * Sends bytes straight to a named Windows printer through the ANSI entry points of winspool, as a
 * one-page "RAW" document, so the driver passes them on unchanged. SendStringToPrinter turns text
 * into bytes in unmanaged memory and hands them to SendBytesToPrinter. That method opens the
 * printer, starts a document and a page, writes, and then ends and closes them in reverse order.
 */
using System;
using System.Runtime.InteropServices;

namespace Director
{
    /// <summary>Sends bytes unchanged (RAW) to a Windows printer through winspool.</summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Field order and ANSI strings match the Win32 DOC_INFO_1A structure; as a class it is
        /// marshaled by pointer to StartDocPrinter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            /// <summary>
            /// Left null, so output goes to the printer's port rather than to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// SetLastError keeps the Win32 error code readable through Marshal.GetLastWin32Error after
        /// a failed call.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        public static bool SendBytesToPrinter(string printerName, IntPtr pBytes, int count)
        {
            var written = 0;
            var success = false;
            var di = new DOCINFOA { pDocName = "Director RAW Document", pDataType = "RAW" };
            // The name is normalized to Unicode form C before it is marshaled as ANSI.
            if (OpenPrinter(printerName.Normalize(), out var hPrinter, IntPtr.Zero))
            {
                // Each End call runs only if its Start succeeded, and the printer is closed
                // whenever it was opened, so a failure at any step leaves no open page, document
                // or handle.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // WritePrinter can accept fewer bytes than asked; the count it reports is
                        // checked on return.
                        success = WritePrinter(hPrinter, pBytes, count, out written);
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            // True only if every step through the write succeeded and all bytes were taken: count
            // 100 with 60 written gives false. The results of the End and Close calls do not
            // count.
            return success && written == count;
        }

        public static bool SendStringToPrinter(string printerName, string text)
        {
            // Each char's low byte is sent as is (ESC/POS codes), no code page conversion.
            var bytes = new byte[text.Length];
            // A char above 255 loses its high byte: U+20AC (0x20AC) is sent as 0xAC.
            for (var i = 0; i < text.Length; i++) bytes[i] = (byte)text[i];
            // SendBytesToPrinter needs a pointer, so the bytes are copied to unmanaged memory,
            // which the finally block frees even if printing throws.
            var pBytes = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, pBytes, bytes.Length);
                return SendBytesToPrinter(printerName, pBytes, bytes.Length);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pBytes);
            }
        }
    }
}
