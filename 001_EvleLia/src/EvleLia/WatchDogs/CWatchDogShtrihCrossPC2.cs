/*
 * Framed binary protocol at 2400 baud. A request is STX, a message number, a zero byte, a payload
 * length, a command byte, its parameters, and a trailing XOR checksum that Send fills in. Receive
 * reads the four-byte header and checks STX, message number and length, then reads the rest. Only
 * a complete reply advances the shared message number, so each request must be followed by exactly
 * one Receive. Commands compare the echoed command byte at offset 4 and treat offset 5 as a status
 * code, with ERROR_FAIL meaning no valid reply arrived.
 */
using System.IO.Ports;

namespace EvleLia.WatchDogs
{
    class CWatchDogShtrihCrossPC2 : CWatchDog
    {
        private const byte STX = 0x02;
        private const byte ERROR_SUCCESS = 0;  // correct cmd process results
        private const byte ERROR_NOTSUPPORTED = 0x08;
        /// <summary>
        /// Returned locally when no reply with a matching command byte was received.
        /// </summary>
        private const byte ERROR_FAIL = 0x68;

        /// <summary>
        /// Sent at offset 1 of each request and expected back at offset 1 of the reply; being a
        /// byte, it wraps from 255 to 0.
        /// </summary>
        private byte m_nMessageNumber;

        public CWatchDogShtrihCrossPC2(string sPortName): base(sPortName, 2400, Parity.None)
        {
            m_nPollInterval = 60000;
            // Matches the single STX byte Command_Identification returns on success, so isIAm
            // succeeds only then.
            m_Identificator = new byte[] { STX };
            m_nMessageNumber = 0x00;
        }

        //*************************************************
        private byte LRC(byte[] cmd)
        {
            // XORs every byte from index 1 to the second-to-last, skipping STX and the checksum
            // slot. For example, {02,00,00,01,7B,00} gives 00^00^01^7B = 0x7A.
            byte answ = 0;

            for (int i = 1; i < (cmd.Length - 1); i ++)
            {
                answ ^= cmd[i];
            }

            return answ;
        }

        //*************************************************
        public override byte[] Command_Identification()
        {
            byte[] lpBufferID   = { STX };
            byte[] lpBufferNID  = { 0x00 };

            // Success means the device-type query came back with status ERROR_SUCCESS at offset 5.
            if (GetDeviceType() == ERROR_SUCCESS)
            {
                return lpBufferID;
            }

            return lpBufferNID;
        }
        //*************************************************
        public override bool Command_StartTimer()
        {
            // The length byte 0x02 counts the command 0x7A and its parameter (0x01 here, 0x00 for
            // stop); the last 0x00 is overwritten by the checksum.
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x02, 0x7A, 0x01, 0x00 };

            Send(cmd);

            byte[] lpBuffer = new byte[7];

            // The && chain checks the buffer fields only after a complete reply; the command must
            // be echoed with a zero status.
            return Receive(lpBuffer) && (lpBuffer[4] == cmd[4]) && (lpBuffer[5] == ERROR_SUCCESS);
        }

        //*************************************************
        public override bool Command_StopTimer()
        {
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x02, 0x7A, 0x00, 0x00 };

            Send(cmd);

            byte[] lpBuffer = new byte[7];

            return Receive(lpBuffer) && (lpBuffer[4] == cmd[4]) && (lpBuffer[5] == ERROR_SUCCESS);
        }

        //*************************************************
        public override void Command_Poll()
        {
            // A one-byte payload holding only the command; the reply content is ignored, but
            // Receive still advances the message number.
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x01, 0x7B, 0x00 };

            Send(cmd);

            byte[] lpBuffer = new byte[9];

            Receive(lpBuffer);
        }

        //*************************************************
        public override void Command_ResetModem()
        {
            // Passes bit mask 0x01 and a 1000 ms duration to Reset.
            Reset(0x01, 1000);
        }

        //*************************************************
        public override void Command_ResetPC()
        {
            // The status from ControlMotherboard is discarded.
            ControlMotherboard(0x02);
        }

        //*************************************************
        private bool Send(byte[] cmd)
        {
            // The caller's array is modified in place: its last byte must be a free slot for the
            // checksum.
            cmd[cmd.Length - 1] = LRC(cmd);

            return m_pPort.Send(cmd, 0, cmd.Length);
        }
        //*************************************************
        private bool Receive(byte[] lpBuffer)
        {
            // The fourth header byte gives how many more bytes to read.
            if (m_pPort.Receive(lpBuffer, 0, 4))
            {
                if (lpBuffer[0] == STX && lpBuffer[1] == m_nMessageNumber && lpBuffer[2] == 0x00 && lpBuffer[3] <= lpBuffer.Length)
                {
                    // The rest of the reply is read right after the header, starting at offset 4.
                    if (m_pPort.Receive(lpBuffer, 4, lpBuffer[3]))
                    {
                        // Only advances after a full reply; after a failure the next request
                        // reuses the same number.
                        m_nMessageNumber++;
                        return true;
                    }
                } else
                {
                    // A mismatched header, such as a stale reply carrying an older message number,
                    // is dropped with everything buffered behind it, so the next request starts
                    // clean.
                    m_pPort.Purge();
                }
            }

            return false;
        }
        //*************************************************
        private byte SetState(byte inState, out byte outState)
        {
            outState = 0;

            // Command 0x77 with one state byte; outState is filled only when the status is
            // success.
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x02, 0x77, inState, 0x00 };

            Send(cmd);

            byte[] lpBufferRX = new byte[8];

            if (Receive(lpBufferRX) && (cmd[4] == lpBufferRX[4]))
            {
                if (lpBufferRX[5] == ERROR_SUCCESS)
                {
                    outState = lpBufferRX[6];
                }
                return lpBufferRX[5];
            }
            return ERROR_FAIL;
        }

        //*************************************************
        private void Reset(byte index, ushort TimeMS)
        {
            byte currentState;

            // If the state cannot be read, nothing is sent.
            if (GetState(out currentState) == ERROR_SUCCESS)
            {
                byte newState;

                // XOR flips the bits of index in the current state; for example, state 0x03 with
                // index 0x01 gives 0x02.
                ToggleState((byte) (currentState ^ index), TimeMS, out newState);
            }
        }

        //*************************************************
        private byte ToggleState(byte inState, ushort TimeMS, out byte outState)
        {
            outState = 0;

            // The duration is sent low byte first: 1000 = 0x03E8 becomes E8, 03. The length 0x04
            // counts the command, the state and the two time bytes.
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x04, 0x78, inState, (byte) (TimeMS & 0xFF), (byte) (TimeMS >> 8), 0x00 };

            Send(cmd);

            byte[] lpBufferRX = new byte[8];

            if (Receive(lpBufferRX) && (cmd[4] == lpBufferRX[4]))
            {
                if (lpBufferRX[5] == ERROR_SUCCESS)
                {
                    outState = lpBufferRX[6];
                }
                return lpBufferRX[5];
            }
            return ERROR_FAIL;
        }

        //*************************************************
        private byte GetState(out byte outState)
        {
            outState = 0;

            // Command 0x79 takes no parameters; on success, the reply byte at offset 6 holds the
            // current state.
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x01, 0x79, 0x00 };

            Send(cmd);

            byte[] lpBufferRX = new byte[8];

            if (Receive(lpBufferRX) && (cmd[4] == lpBufferRX[4]))
            {
                if (lpBufferRX[5] == ERROR_SUCCESS)
                {
                    outState = lpBufferRX[6];
                }
                return lpBufferRX[5];
            }
            return ERROR_FAIL;
        }
        //*************************************************
        private byte GetDeviceType()
        {
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x01, 0xFC, 0x00 };

            Send(cmd);

            // The larger buffer lets the header check accept a longer device-type reply.
            byte[] lpBufferRX = new byte[100];

            if (Receive(lpBufferRX))
            {
                if ((cmd[4] == lpBufferRX[4]))
                {
                    // Only the status at offset 5 is returned; the rest of the reply is not used.
                    return lpBufferRX[5];
                }
            }
            return ERROR_FAIL;
        }
        //*************************************************
        private byte ControlMotherboard(byte index)
        {
            // Command 0x76 with one index byte; returns the device status, or ERROR_FAIL when no
            // matching reply arrives.
            byte[] cmd = { STX, m_nMessageNumber, 0x00, 0x02, 0x76, index, 0x00 };

            Send(cmd);

            byte[] lpBufferRX = new byte[8];

            if (Receive(lpBufferRX))
            {
                if ((cmd[4] == lpBufferRX[4]))
                {
                    return lpBufferRX[5];
                }
            }
            return ERROR_FAIL;
        }
        //*************************************************
    }
}
