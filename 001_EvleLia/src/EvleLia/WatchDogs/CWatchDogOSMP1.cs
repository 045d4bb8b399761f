/*
 * Protocol for a watchdog at 9600 baud with no parity. Every command is the three ASCII bytes
 * "OSP" followed by one command-code byte. Identification reads a nine-byte reply to match against
 * m_Identificator. Timer start and stop succeed only when the single reply byte is 0x05; poll and
 * reset read one reply byte and discard it.
 */
using System.IO.Ports;

namespace EvleLia.WatchDogs
{
    class CWatchDogOSMP1: CWatchDog
    {
        public CWatchDogOSMP1(string sPortName): base(sPortName, 9600, Parity.None)
        {
            m_nPollInterval = 60000;
            // Nine bytes, the same length as the buffer Command_Identification fills, as
            // SequenceEqual needs.
            m_Identificator = new byte[] { (byte)'W', (byte)'D', (byte)'T', (byte) '\xa0', (byte) 'v', (byte) '1', (byte) '.', (byte) '0', (byte) '0' };
        }

        //*************************************************
        public override byte[] Command_Identification()
        {
            byte[] lpBufferTX   = {(byte)'O', (byte)'S', (byte)'P', (byte)0x01};

            // The Send result is ignored; a failed write shows up as a failed or timed-out read.
            m_pPort.Send(lpBufferTX, 0, lpBufferTX.Length);

            byte[] lpBufferRX   = new byte[9];

            // If Receive fails, the buffer keeps zeros or partial data, so the identification
            // comparison fails.
            m_pPort.Receive(lpBufferRX, 0, lpBufferRX.Length);

            return lpBufferRX;
        }
        //*************************************************
        public override bool Command_StartTimer()
        {
            bool bRes       = false;
            byte[] lpBufferTX   = { (byte)'O', (byte)'S', (byte)'P', (byte)0x03 };

            m_pPort.Send(lpBufferTX, 0, lpBufferTX.Length);

            // A timeout gives -2, which never equals 0x05, so the result is false.
            int nRes = m_pPort.ReadByte();

            if (nRes == 0x05)
            {
                bRes = true;
            }

            return bRes;
        }
        //*************************************************
        public override bool Command_StopTimer()
        {
            bool bRes = false;
            byte[] lpBufferTX = { (byte)'O', (byte)'S', (byte)'P', (byte)0x04 };

            m_pPort.Send(lpBufferTX, 0, lpBufferTX.Length);

            int nRes = m_pPort.ReadByte();

            if (nRes == 0x05)
            {
                bRes = true;
            }

            return bRes;
        }
        //*************************************************
        public override void Command_Poll()
        {
            byte[] lpBufferTX = { (byte)'O', (byte)'S', (byte)'P', (byte)0x05 };

            m_pPort.Send(lpBufferTX, 0, lpBufferTX.Length);

            // The reply byte is consumed so it is not left in the input buffer to be read as the
            // answer to the next command.
            m_pPort.ReadByte();
        }
        //*************************************************
        public override void Command_ResetModem()
        {
            byte[] lpBufferTX = { (byte)'O', (byte)'S', (byte)'P', (byte)0x02 };

            m_pPort.Send(lpBufferTX, 0, lpBufferTX.Length);

            m_pPort.ReadByte();
        }
        //*************************************************
        public override void Command_ResetPC()
        {
            byte[] lpBufferTX = { (byte)'O', (byte)'S', (byte)'P', (byte)0xae };

            m_pPort.Send(lpBufferTX, 0, lpBufferTX.Length);

            m_pPort.ReadByte();
        }
        //*************************************************
    }
}
