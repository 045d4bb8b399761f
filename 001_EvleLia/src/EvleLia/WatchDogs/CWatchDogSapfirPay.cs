/*
 * Watchdog subclass that opens at 9600 baud with no parity and whose device commands are all
 * empty. Identification returns a single zero byte, timer start and stop return false, and poll
 * and reset do nothing. Because Command_StartTimer returns false, Start never launches the polling
 * thread for it. It also computes a byte-wise CRC over a buffer.
 */
using System.IO.Ports;

namespace EvleLia.WatchDogs
{
    class CWatchDogSapfirPay : CWatchDog
    {
        public CWatchDogSapfirPay(string sPortName): base(sPortName, 9600, Parity.None)
        {
        }

        /// <summary>
        /// Covers only the first Length bytes; Length 0 gives 0. Each step XORs the input byte into
        /// the running value, then rebuilds the value as the XOR of one fixed constant for each set
        /// bit. For example, a single byte 0x01 gives c = 0x01, so the result is 0x5E.
        /// </summary>
        public byte GetCRC8MaximFast(byte[] lpBuffer, int Length)
        {
            byte crc = 0;

            for (int i = 0; i < Length; i++)
            {
                byte c = (byte) (lpBuffer[i] ^ crc);
                // The new value depends only on c, so it is cleared before the per-bit constants
                // are folded in.
                crc = 0;
                if ((c & 0x01) != 0) crc = (byte) (crc ^ 0x5E);
                if ((c & 0x02) != 0) crc = (byte) (crc ^ 0xBC);
                if ((c & 0x04) != 0) crc = (byte) (crc ^ 0x61);
                if ((c & 0x08) != 0) crc = (byte) (crc ^ 0xC2);
                if ((c & 0x10) != 0) crc = (byte) (crc ^ 0x9D);
                if ((c & 0x20) != 0) crc = (byte) (crc ^ 0x23);
                if ((c & 0x40) != 0) crc = (byte) (crc ^ 0x46);
                if ((c & 0x80) != 0) crc = (byte) (crc ^ 0x8C);
            }

            return crc;
        }

        //*************************************************
        public override byte[] Command_Identification()
        {
            return new byte[1];
        }
        //*************************************************
        public override bool Command_StartTimer()
        {
            return false;
        }

        //*************************************************
        public override bool Command_StopTimer()
        {
            return false;
        }

        //*************************************************
        public override void Command_Poll()
        {
        }

        //*************************************************
        public override void Command_ResetModem()
        {
        }

        //*************************************************
        public override void Command_ResetPC()
        {
        }
    }
}
