/*
 * Drives an ICT validator with single-byte messages over an even-parity port. The device may send
 * bytes on its own at power-up and when a bill is validated, stacked or rejected. Command_Poll
 * therefore first waits briefly for such a byte and only sends a status request when none arrived.
 * Two flags carry state between calls. m_bPowerUp makes the next Reset send the power-up answer
 * instead of a reset. m_bEscrow lets Poll keep reporting escrow until Stack or Return clears it.
 */
using System;
using System.IO.Ports;

namespace EvleLia.BillValidators
{
    //====================================================================================
    // Купюроприемник ICT, однобайтовый протокол ICT002 (8E1). Купюроприемник сам сообщает о
    // включении, купюре в эскроу, укладке и возврате; в остальное время его опрашивают 0x0C
    public class CBillValidatorICT002 : CBillValidator
    //====================================================================================
    {
        /// <summary>
        /// Power-up arrives as two bytes, and Poll reads and drops the second one.
        /// </summary>
        const byte POWER_UP       = 0x80;   // за ним 0x8F
        const byte BILL_VALIDATED = 0x81;   // за ним тип купюры 0x40...
        const byte BILL_STACKED   = 0x10;
        const byte BILL_REJECTED  = 0x11;
        const byte ACCEPT         = 0x02;   // ответ на включение и на купюру в эскроу (уложить)
        const byte REJECT         = 0x0F;   // вернуть купюру из эскроу
        const byte STATUS_REQUEST = 0x0C;
        const byte ENABLE         = 0x3E;   // и ответ на запрос состояния: разрешен
        const byte INHIBIT        = 0x5E;   // и ответ на запрос состояния: запрещен
        const byte RESET          = 0x30;

        // Номиналы по типам купюр 0x40, 0x41, ...
        private static readonly UInt32[] m_BillTypes = { 50, 100, 500, 1000, 5000 };
        /// <summary>
        /// A bill type byte minus FIRST_BILL_TYPE gives the index into m_BillTypes. For example,
        /// 0x43 - 0x40 = 3 gives 1000.
        /// </summary>
        const byte FIRST_BILL_TYPE = 0x40;

        // Купюроприемник ждет ответа на включение
        private bool m_bPowerUp;
        // Купюра в эскроу ждет команды уложить или вернуть
        private bool m_bEscrow;

        //----------------------------------------------------------------------------
        public CBillValidatorICT002(string sPort, int nPortSpeed)
        //----------------------------------------------------------------------------
        {
            // Even parity, as this protocol needs, unlike the CCNET class.
            m_pPort = new CComPort(sPort, nPortSpeed, Parity.Even);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Poll(out EBillValidatorState State)
        //----------------------------------------------------------------------------
        {
            lock (m_pPort)
            {
                // Сначала то, что купюроприемник прислал сам, затем запрос состояния
                m_pPort.SetReadTimeout(50);
                // A short 50 ms wait picks up a byte the device sent unprompted without holding
                // the lock long. The 1000 ms timeout is restored before any answer to a request is
                // read.
                int nByte = m_pPort.ReadByte();
                m_pPort.SetReadTimeout(1000);
                // A negative value from ReadByte is treated as nothing received. While a bill
                // waits in escrow, Poll reports escrow without querying the device.
                if (nByte < 0 && m_bEscrow)
                {
                    State = EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION;
                    return true;
                }
                // The status request is sent only when nothing unprompted arrived. If the write
                // fails, nByte stays negative and the poll returns false.
                if (nByte < 0 && m_pPort.WriteByte(STATUS_REQUEST))
                    nByte = m_pPort.ReadByte();

                switch (nByte)
                {
                    case POWER_UP:
                        // Drops the byte that follows power-up. m_bEscrow is cleared because a
                        // bill held before power-up no longer waits for a Stack or Return command.
                        m_pPort.ReadByte();
                        m_bPowerUp = true;
                        m_bEscrow = false;
                        State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP;
                        break;
                    case BILL_VALIDATED:
                        // A missing type byte or a type outside 0x40–0x44 gives a negative or
                        // too-large index, and the value becomes 0.
                        int index = m_pPort.ReadByte() - FIRST_BILL_TYPE;
                        m_nBillValue = index >= 0 && index < m_BillTypes.Length ? m_BillTypes[index] : 0;
                        m_bEscrow = true;
                        State = EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION;
                        break;
                    case BILL_STACKED:  State = EBillValidatorState.BILLVALIDATOR_STATE_BILL_STACKED; break;
                    case BILL_REJECTED: State = EBillValidatorState.BILLVALIDATOR_STATE_BILL_RETURNED; break;
                    case ENABLE:        State = EBillValidatorState.BILLVALIDATOR_STATE_IDLING; break;
                    case INHIBIT:       State = EBillValidatorState.BILLVALIDATOR_STATE_DISABLED; break;
                    // Ошибки 0x20-0x2F - в ближайшие состояния
                    case 0x20:          State = EBillValidatorState.BILLVALIDATOR_STATE_FAILURE; break;                       // мотор
                    case 0x21:          State = EBillValidatorState.BILLVALIDATOR_STATE_COMMUNICATION_ERROR; break;           // контрольная сумма
                    case 0x22:          State = EBillValidatorState.BILLVALIDATOR_STATE_VALIDATOR_JAMMED; break;              // замятие
                    case 0x23:          State = EBillValidatorState.BILLVALIDATOR_STATE_REJECTING; break;                     // купюру вынули
                    case 0x24:          State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_OUT_OF_POSITION; break;  // кассета открыта
                    case 0x27:          State = EBillValidatorState.BILLVALIDATOR_STATE_CHEATED; break;                       // купюра на леске
                    case 0x28:          State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_JUMMED; break;           // кассета
                    case 0x29:          State = EBillValidatorState.BILLVALIDATOR_STATE_REJECTING; break;
                    case 0x2A:          State = EBillValidatorState.BILLVALIDATOR_STATE_INVALID_COMMAND; break;
                    default:
                        // Error codes in 0x20–0x2F without their own case, such as 0x25, 0x26 and
                        // 0x2B–0x2F, map to FAILURE. Any other unknown byte maps to UNDEFINED.
                        State = nByte >= 0x20 && nByte <= 0x2F
                            ? EBillValidatorState.BILLVALIDATOR_STATE_FAILURE
                            : EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED;
                        break;
                }
                // True whenever any byte was received, even one that maps to UNDEFINED.
                return nByte >= 0;
            }
        }

        //----------------------------------------------------------------------------
        private bool SendByte(byte nByte)
        //----------------------------------------------------------------------------
        {
            // Takes the same port lock as Poll so that a command byte is never written in the
            // middle of a status request and its answer.
            lock (m_pPort)
                return m_pPort.WriteByte(nByte);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Reset()
        //----------------------------------------------------------------------------
        {
            // После включения купюроприемник ждет 0x02; иначе его перезапускает 0x30
            if (m_bPowerUp)
            {
                // The flag is cleared before sending, so only one Reset after a power-up sends
                // ACCEPT and later resets send RESET.
                m_bPowerUp = false;
                return SendByte(ACCEPT);
            }
            return SendByte(RESET);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Enable()
        //----------------------------------------------------------------------------
        {
            return SendByte(ENABLE);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Disable()
        //----------------------------------------------------------------------------
        {
            return SendByte(INHIBIT);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Stack()
        //----------------------------------------------------------------------------
        {
            // m_bEscrow is cleared before sending, so the next poll reads the device again instead
            // of repeating escrow. ACCEPT is the byte that stacks the bill in escrow.
            m_bEscrow = false;
            return SendByte(ACCEPT);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Return()
        //----------------------------------------------------------------------------
        {
            m_bEscrow = false;
            return SendByte(REJECT);
        }
    }
}
