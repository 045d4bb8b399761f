/*
 * Drives a CashCode bill validator over a serial port with CCNET framing (8N1). Each command goes
 * through Exchange. Exchange holds the port lock, clears stale input, sends a frame built by
 * MakeFrame, reads the reply with ReceiveFrame, and acknowledges any reply that carries data.
 * MakeFrame, ReceiveFrame and Crc16 are internal static so that the ID003 class can reuse the same
 * framing with a one-byte prefix. A successful Reset, or an Enable while m_BillTable is still
 * null, reads the device's bill table into m_BillTable. Poll then uses that table to turn the bill
 * type reported in escrow, stacked or returned states into m_nBillValue.
 */
using System;
using System.IO.Ports;

namespace EvleLia.BillValidators
{
    //====================================================================================
    // Купюроприемник CashCode, протокол CCNET (8N1)
    public class CBillValidatorCashCode : CBillValidator
    //====================================================================================
    {
        /// <summary>
        /// SYNC and ADDRESS make up m_Prefix, which starts every frame sent and must start every
        /// reply accepted. ACK and NAK come back as one-byte reply bodies.
        /// </summary>
        const byte SYNC    = 0x02;
        const byte ADDRESS = 0x03;      // адрес купюроприемника
        const byte ACK     = 0x00;
        const byte NAK     = 0xFF;
        private static readonly byte[] m_Prefix = { SYNC, ADDRESS };

        /// <summary>
        /// Each command code is placed by MakeFrame in the byte right after the length byte.
        /// </summary>
        const byte CMD_RESET          = 0x30;
        const byte CMD_POLL           = 0x33;
        const byte CMD_ENABLE_BILLS   = 0x34;
        const byte CMD_STACK          = 0x35;
        const byte CMD_RETURN         = 0x36;
        const byte CMD_GET_BILL_TABLE = 0x41;

        // Номиналы по типам купюр, из таблицы купюр устройства
        private UInt32[] m_BillTable;

        //----------------------------------------------------------------------------
        public CBillValidatorCashCode(string sPort, int nPortSpeed)
        //----------------------------------------------------------------------------
        {
            // CCNET uses no parity, while the ICT002 and ID003 classes open their ports with even
            // parity.
            m_pPort = new CComPort(sPort, nPortSpeed, Parity.None);
        }

        //----------------------------------------------------------------------------
        // CRC-16 CCNET и ID003: полином 0x8408 (отраженный), начальное значение 0
        internal static UInt16 Crc16(byte[] data, int nLength)
        //----------------------------------------------------------------------------
        {
            // This is a bitwise reflected CRC-16 that starts from 0. For example, the single byte
            // 0x01 becomes crc 0x0001, and after eight shifts it ends as 0x1189. Callers pass
            // nLength so that the two trailing CRC bytes of a frame are left out of the sum.
            UInt16 crc = 0;
            for (int i = 0; i < nLength; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (UInt16)((crc >> 1) ^ 0x8408) : (UInt16)(crc >> 1);
            }
            return crc;
        }

        //----------------------------------------------------------------------------
        // Кадр CCNET и ID003: заголовок (SYNC, в CCNET еще адрес), длина всего кадра, команда,
        // данные, CRC (младший байт первым)
        internal static byte[] MakeFrame(byte[] prefix, byte nCommand, byte[] data)
        //----------------------------------------------------------------------------
        {
            // The frame holds the prefix, the length byte, the command byte, the data and two CRC
            // bytes. A CCNET poll with no data is therefore 2 + 0 + 4 = 6 bytes: 02 03 06 33 plus
            // two CRC bytes.
            byte[] frame = new byte[prefix.Length + data.Length + 4];
            Array.Copy(prefix, frame, prefix.Length);
            // The length byte counts the whole frame, prefix and CRC included. It is a single
            // byte, so the frame has to stay under 256 bytes.
            frame[prefix.Length] = (byte)frame.Length;
            frame[prefix.Length + 1] = nCommand;
            Array.Copy(data, 0, frame, prefix.Length + 2, data.Length);
            // The CRC covers every byte before the last two, starting with SYNC. It is stored low
            // byte first.
            UInt16 crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        //----------------------------------------------------------------------------
        // Ответный кадр с тем же заголовком. Возвращает его данные без заголовка, длины и CRC
        // (null - нет ответа или он испорчен)
        internal static byte[] ReceiveFrame(CComPort port, byte[] prefix)
        //----------------------------------------------------------------------------
        {
            byte[] header = new byte[prefix.Length + 1];
            // Reads the prefix and the length byte first. Any length below header + 3 is rejected
            // because a valid frame needs at least one body byte and two CRC bytes. For CCNET that
            // means a minimum of 6.
            if (!port.Receive(header, 0, header.Length) || header[prefix.Length] < header.Length + 3)
                return null;
            // A reply whose prefix differs from the one sent, such as another address in CCNET, is
            // treated like no reply.
            for (int i = 0; i < prefix.Length; i++)
                if (header[i] != prefix[i])
                    return null;
            // The buffer is sized from the received length byte, and the header is copied in so
            // that the CRC check runs over the frame from its first byte, just as MakeFrame
            // computed it.
            byte[] reply = new byte[header[prefix.Length]];
            Array.Copy(header, reply, header.Length);
            // A short read or a CRC mismatch gives null. The received CRC is rebuilt low byte
            // first to match MakeFrame.
            if (!port.Receive(reply, header.Length, reply.Length - header.Length) ||
                Crc16(reply, reply.Length - 2) != (reply[reply.Length - 2] | reply[reply.Length - 1] << 8))
                return null;

            // Only the bytes between the length byte and the CRC are returned. A CCNET reply 02 03
            // 06 00 plus CRC yields the one-byte body {0x00}, which is ACK.
            byte[] replyData = new byte[reply.Length - header.Length - 2];
            Array.Copy(reply, header.Length, replyData, 0, replyData.Length);
            return replyData;
        }

        //----------------------------------------------------------------------------
        // Команда и ответ на нее; порт занят на весь обмен. Возвращает данные ответа
        // (null - нет ответа или он испорчен). Ответ с данными подтверждается ACK
        private byte[] Exchange(byte nCommand, params byte[] data)
        //----------------------------------------------------------------------------
        {
            // The lock on the port object keeps a whole send and receive from interleaving with
            // another thread's exchange on the same port.
            lock (m_pPort)
            {
                // Input left over from an earlier exchange is discarded so that ReceiveFrame reads
                // only the answer to this command.
                m_pPort.Purge();
                if (!m_pPort.Send(MakeFrame(m_Prefix, nCommand, data)))
                    return null;

                byte[] replyData = ReceiveFrame(m_pPort, m_Prefix);
                // A reply that carries data, such as poll status or the bill table, is answered
                // with an ACK frame. A lone ACK or NAK gets no answer.
                if (replyData != null && !(replyData.Length == 1 && (replyData[0] == ACK || replyData[0] == NAK)))
                    m_pPort.Send(MakeFrame(m_Prefix, ACK, new byte[0]));
                return replyData;
            }
        }

        //----------------------------------------------------------------------------
        private bool ExchangeAck(byte nCommand, params byte[] data)
        //----------------------------------------------------------------------------
        {
            // Succeeds only when the reply body is exactly one ACK byte. NAK, a data reply or no
            // reply all give false.
            byte[] reply = Exchange(nCommand, data);
            return reply != null && reply.Length == 1 && reply[0] == ACK;
        }

        //----------------------------------------------------------------------------
        // Таблица купюр: 24 записи по 5 байт - первая цифра, код страны (3 байта), степень десяти
        private void ReadBillTable()
        //----------------------------------------------------------------------------
        {
            // The table reply needs 24 entries of 5 bytes, which is 120 bytes. A shorter or
            // missing reply leaves m_BillTable as it was, possibly still null.
            byte[] table = Exchange(CMD_GET_BILL_TABLE);
            if (table == null || table.Length < 120)
                return;
            m_BillTable = new UInt32[24];
            for (int i = 0; i < 24; i++)
                m_BillTable[i] = (UInt32)(table[i * 5] * Math.Pow(10, table[i * 5 + 4]));
        }

        //----------------------------------------------------------------------------
        private UInt32 BillValue(byte nBillType)
        //----------------------------------------------------------------------------
        {
            // Returns 0 when the table was never read or the type is beyond the 24 entries.
            return m_BillTable != null && nBillType < m_BillTable.Length ? m_BillTable[nBillType] : 0;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Poll(out EBillValidatorState State)
        //----------------------------------------------------------------------------
        {
            byte[] reply = Exchange(CMD_POLL);
            // Returns false only when nothing usable came back. An unrecognised status byte still
            // returns true with UNDEFINED.
            if (reply == null || reply.Length == 0)
            {
                State = EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED;
                return false;
            }

            // The first body byte is the device state. The codes listed here are mapped one to
            // one, and every other code falls to UNDEFINED.
            switch (reply[0])
            {
                case 0x10: State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP; break;
                case 0x11: State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_VALIDATOR; break;
                case 0x12: State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_STACKER; break;
                case 0x13: State = EBillValidatorState.BILLVALIDATOR_STATE_INITIALIZE; break;
                case 0x14: State = EBillValidatorState.BILLVALIDATOR_STATE_IDLING; break;
                case 0x15: State = EBillValidatorState.BILLVALIDATOR_STATE_ACCEPTING; break;
                case 0x17: State = EBillValidatorState.BILLVALIDATOR_STATE_STACKING; break;
                case 0x18: State = EBillValidatorState.BILLVALIDATOR_STATE_RETURNING; break;
                case 0x19: State = EBillValidatorState.BILLVALIDATOR_STATE_DISABLED; break;
                case 0x1A: State = EBillValidatorState.BILLVALIDATOR_STATE_HOLDING; break;
                case 0x1B: State = EBillValidatorState.BILLVALIDATOR_STATE_DEVICE_BUSY; break;
                case 0x1C: State = EBillValidatorState.BILLVALIDATOR_STATE_REJECTING; break;
                case 0x30: State = EBillValidatorState.BILLVALIDATOR_STATE_INVALID_COMMAND; break;
                case 0x41: State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_FULL; break;
                case 0x42: State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_OUT_OF_POSITION; break;
                case 0x43: State = EBillValidatorState.BILLVALIDATOR_STATE_VALIDATOR_JAMMED; break;
                case 0x44: State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_JUMMED; break;
                case 0x45: State = EBillValidatorState.BILLVALIDATOR_STATE_CHEATED; break;
                case 0x46: State = EBillValidatorState.BILLVALIDATOR_STATE_PAUSE; break;
                case 0x47: State = EBillValidatorState.BILLVALIDATOR_STATE_FAILURE; break;
                case 0x80: State = EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION; break;
                case 0x81: State = EBillValidatorState.BILLVALIDATOR_STATE_BILL_STACKED; break;
                case 0x82: State = EBillValidatorState.BILLVALIDATOR_STATE_BILL_RETURNED; break;
                default:   State = EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED; break;
            }

            // Купюра в эскроу, уложенная и возвращенная приходит с типом
            if (reply[0] >= 0x80 && reply[0] <= 0x82 && reply.Length > 1)
                m_nBillValue = BillValue(reply[1]);
            // For every other state m_nBillValue keeps the value from the last escrow, stacked or
            // returned report.
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Reset()
        //----------------------------------------------------------------------------
        {
            // The bill table is read only after the device has acknowledged the reset. A failed
            // reset returns false without touching m_BillTable.
            if (!ExchangeAck(CMD_RESET))
                return false;
            ReadBillTable();
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Enable()
        //----------------------------------------------------------------------------
        {
            // Устройство, которое не сбрасывали с запуска программы, таблицу еще не отдавало
            if (m_BillTable == null)
                ReadBillTable();
            // Все типы купюр разрешены, и все задерживаются в эскроу
            return ExchangeAck(CMD_ENABLE_BILLS, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Disable()
        //----------------------------------------------------------------------------
        {
            // Six zero bytes send the same command as Enable but with no bill type enabled and
            // none held in escrow.
            return ExchangeAck(CMD_ENABLE_BILLS, 0, 0, 0, 0, 0, 0);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Stack()
        //----------------------------------------------------------------------------
        {
            // Stacking and returning only make sense while the last poll reported ESCROW_POSITION.
            // The device answers with ACK or NAK, and that answer becomes the result.
            return ExchangeAck(CMD_STACK);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Return()
        //----------------------------------------------------------------------------
        {
            return ExchangeAck(CMD_RETURN);
        }
    }
}
