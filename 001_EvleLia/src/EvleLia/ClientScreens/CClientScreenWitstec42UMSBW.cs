/*
 * Drives a 400x300 two-colour display that is found as a removable drive labelled WT_LABEL.
 * DrawImage converts a bitmap into a 1-bit-per-pixel buffer behind a 16-byte header and writes it
 * to the drive as CMD.HEX. It then opens the volume and sends lock, dismount and media-removal
 * control codes through kernel32. Detection and connection checks both scan the drive list, and
 * GetDriveName repeats that scan with half-second waits until a timeout.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace EvleLia.ClientScreens
{
    //====================================================================================
    public class CClientScreenWitstec42UMSBW : CClientScreen
    //====================================================================================
    {
        public const string NAME = "Witstec 4.2 UMS BW";

        //----------------------------------------------------------------------------
        public override ClientScreenCapabilities GetCapabilities()
        {
            // Two colours at 400x300; DrawImage sizes its buffer from these values.
            return new ClientScreenCapabilities() { Width = 400, Height = 300, Colors = 2 };
        }

        //----------------------------------------------------------------------------
        public override bool IsConnected()
        {
            // Waits up to about 2 s for the drive to appear, while IdentifyClientScreen scans only
            // once without waiting.
            return GetDriveName(2000) != null;
        }

        //----------------------------------------------------------------------------
        public static bool IdentifyClientScreen()
        {
            return FindDevice() != null;
        }

#pragma warning disable IDE1006 // Употребление стилей именования

        //----------------------------------------------------------------------------
        static internal class NativeMethods
        {
            internal const uint GENERIC_READ = 0x80000000;
            internal const uint GENERIC_WRITE = 0x40000000;
            internal const uint FILE_DEVICE_FILE_SYSTEM = 0x00000009;
            internal const uint METHOD_BUFFERED = 0x00000000;
            internal const uint FILE_ANY_ACCESS = 0x00000000;
            internal const uint FILE_READ_ACCESS = 0x00000001;

            // Native api functions & constants used according to http:///msdn.microsoft.com/en-us/library/aa363196.aspx
            internal const uint IOCTL_STORAGE_BASE = 0x0000002D;
            /// <summary>
            /// Built the CTL_CODE way, (device &lt;&lt; 16) | (access &lt;&lt; 14) | (function
            /// &lt;&lt; 2) | method: lock is (9 &lt;&lt; 16) | (6 &lt;&lt; 2) = 0x90018 and
            /// dismount is (9 &lt;&lt; 16) | (8 &lt;&lt; 2) = 0x90020; the access term is zero here
            /// either way.
            /// </summary>
            internal const uint FSCTL_LOCK_VOLUME = (FILE_DEVICE_FILE_SYSTEM << 16) | (6 << 2) | METHOD_BUFFERED | (FILE_ANY_ACCESS << 16);
            internal const uint FSCTL_DISMOUNT_VOLUME = (FILE_DEVICE_FILE_SYSTEM << 16) | (8 << 2) | METHOD_BUFFERED | (FILE_ANY_ACCESS << 16);
            /// <summary>
            /// (0x2D &lt;&lt; 16) | (1 &lt;&lt; 14) | (0x201 &lt;&lt; 2) = 0x2D4804; this code
            /// takes a PREVENT_MEDIA_REMOVAL structure as its input buffer.
            /// </summary>
            internal const uint IOCTL_STORAGE_MEDIA_REMOVAL = (IOCTL_STORAGE_BASE << 16) | (0x0201 << 2) | METHOD_BUFFERED | (FILE_READ_ACCESS << 14);

            /***** DLLIMPORT*****/
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern SafeFileHandle CreateFile(
                [MarshalAs(UnmanagedType.LPTStr)] string filename,
                UInt32 access,
                [MarshalAs(UnmanagedType.U4)] FileShare share,
                IntPtr securityAttributes,
                [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
                [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes,
                IntPtr templateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int pBytesReturned, IntPtr lpOverlapped);

            // Структура для PreventMediaRemoval
            internal struct PREVENT_MEDIA_REMOVAL
            {
                /// <summary>
                /// DrawImage sets this to false, so the control code allows removal rather than
                /// blocking it.
                /// </summary>
                public Boolean PreventMediaRemoval;
            }
        }
#pragma warning restore IDE1006 // Употребление стилей именования

        //----------------------------------------------------------------------------
        private static DriveInfo FindDevice()
        //----------------------------------------------------------------------------
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // A drive must be removable, ready and carry exactly this label; IsReady is tested
                // first because VolumeLabel cannot be read from a drive that is not ready.
                if (d.DriveType == DriveType.Removable && d.IsReady && d.VolumeLabel == "WT_LABEL")
                    return d;
            }
            return null;
        }

        //----------------------------------------------------------------------------
        private string GetDriveName(int timeout)
        //----------------------------------------------------------------------------
        {
            int currentTimeout = 0;
            // With timeout 2000 the scan runs at 0, 500, 1000 and 1500 ms, four tries, and null
            // follows after the last 500 ms sleep; a timeout of 0 or less returns null without
            // scanning. A found drive such as "E:\" is returned as "E:", which DrawImage appends
            // to the \\.\ prefix.
            while (currentTimeout < timeout)
            {
                DriveInfo d = FindDevice();
                if (d == null)
                {
                    Thread.Sleep(500);
                    currentTimeout += 500;
                }
                else
                    return d.Name.TrimEnd(Path.DirectorySeparatorChar);
            }
            return null;
        }

        //----------------------------------------------------------------------------
        public override bool DrawImage(Bitmap bmpIn)
        //----------------------------------------------------------------------------
        {
            // Формирование буфера картинки
            ClientScreenCapabilities cap = GetCapabilities();
            using Bitmap bmp = ConvertToGrayscaleAndResizeAndCenterImage(bmpIn, cap.Width, cap.Height);
            // Each pixel is still thresholded at brightness 0.5 in the packing loop below, so only
            // light or dark survives.
            DitherImage(bmp, 2);
            // Bytes per row, rounded up: a 400-pixel row gives 399 / 8 + 1 = 50 bytes, so 300 rows
            // make imageBytes 15000 and the buffer 15016 bytes; a 401-pixel width would give 51.
            int stride = (bmp.Width - 1) / 8 + 1;
            int imageBytes = stride * bmp.Height;
            byte[] content = new byte[16 + imageBytes];
            content[0] = 0x00;                  // header length
            content[1] = 0x00;
            content[2] = 0x00;
            // Bytes 0 to 3 form the big-endian value 16, the header's own size.
            content[3] = 0x10;
            content[4] = (byte)((imageBytes >> 24) & 0xFF);                 // byte to send length
            content[5] = (byte)((imageBytes >> 16) & 0xFF);
            content[6] = (byte)((imageBytes >> 8) & 0xFF);
            // For 15000 image bytes these four bytes are 00 00 3A 98.
            content[7] = (byte)(imageBytes & 0xFF);
            content[8] = 0x00;                  // r[2]
            content[9] = 0x00;
            content[10] = 0x00;
            content[11] = 0x00;
            content[12] = 0x00;
            content[13] = 0x00;
            content[14] = 0x00;
            content[15] = 0x00;
            int index = 16;

            // Rows are written bottom row first, with y counting down from Height - 1.
            for (int y = bmp.Height - 1; y >= 0; y--)
            {
                for (int byteIndex = 0; byteIndex < stride; byteIndex++)
                {
                    // Pixel x goes to bit 0x80 >> (x % 8), so the leftmost pixel is the high bit;
                    // a pixel brighter than 0.5 sets its bit, while dark pixels and padding past
                    // the width stay 0.
                    int x = byteIndex * 8;

                    byte b = 0x00;
                    Color c;

                    if (x < bmp.Width)
                    {
                        c = bmp.GetPixel(x, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x80;
                    }

                    if (x + 1 < bmp.Width)
                    {
                        c = bmp.GetPixel(x + 1, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x40;
                    }

                    if (x + 2 < bmp.Width)
                    {
                        c = bmp.GetPixel(x + 2, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x20;
                    }

                    if (x + 3 < bmp.Width)
                    {
                        c = bmp.GetPixel(x + 3, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x10;
                    }

                    if (x + 4 < bmp.Width)
                    {
                        c = bmp.GetPixel(x + 4, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x08;
                    }

                    if (x + 5 < bmp.Width)
                    {
                        c = bmp.GetPixel(x + 5, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x04;
                    }

                    if (x + 6 < bmp.Width)
                    {
                        c = bmp.GetPixel(x + 6, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x02;
                    }

                    if (x + 7 < bmp.Width)
                    {
                        c = bmp.GetPixel(x + 7, y);
                        if (c.GetBrightness() > 0.5f)
                            b |= 0x01;
                    }

                    content[index++] = b;
                }
            }

            // Поиск устройства
            string driveName = GetDriveName(30000);
            // The drive may take up to 30 s to appear; if it never does, nothing is written and
            // false is returned.
            if (driveName == null)
                return false;

            // Запись файла
            try
            {
                // FileMode.Create overwrites any earlier CMD.HEX, and any write error returns
                // false before the volume is touched; the stream is closed before locking because
                // Windows refuses to lock a volume with files open on it.
                using (FileStream fs = File.Open(Path.Combine(driveName, "CMD.HEX"), FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(content, 0, content.Length);
                }
            }
            catch { return false; }

            // Заставляем дисплей перерисовать изображение
            using (SafeFileHandle volumeHandle = NativeMethods.CreateFile(@"\\.\" + driveName, (NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE), FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.None, IntPtr.Zero))
            {
                if (!volumeHandle.IsInvalid)
                {
                    int bytesReturned = 0;
                    // The three calls run as lock, then dismount, then allow removal; every result
                    // is kept, and the method succeeds only if each call did.
                    bool result1 = NativeMethods.DeviceIoControl(volumeHandle, NativeMethods.FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
                    bool result2 = NativeMethods.DeviceIoControl(volumeHandle, NativeMethods.FSCTL_DISMOUNT_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);

                    NativeMethods.PREVENT_MEDIA_REMOVAL pmr = new NativeMethods.PREVENT_MEDIA_REMOVAL();
                    pmr.PreventMediaRemoval = false;
                    // The structure is copied to unmanaged memory because DeviceIoControl takes
                    // its input as a raw pointer; the buffer is freed right after the call.
                    IntPtr pmrBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.PREVENT_MEDIA_REMOVAL)));
                    Marshal.StructureToPtr(pmr, pmrBuffer, false);
                    bool result3 = NativeMethods.DeviceIoControl(volumeHandle, NativeMethods.IOCTL_STORAGE_MEDIA_REMOVAL, pmrBuffer, Marshal.SizeOf(typeof(NativeMethods.PREVENT_MEDIA_REMOVAL)), IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
                    Marshal.FreeHGlobal(pmrBuffer);
                    return result1 && result2 && result3;
                }
            }

            return false;
        }
    }
}
