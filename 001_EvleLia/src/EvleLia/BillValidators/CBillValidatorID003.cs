/*
 * Drives a JCM validator with ID003 framing over an even-parity port. It reuses MakeFrame,
 * ReceiveFrame and the CRC from the CashCode class, with a prefix of SYNC alone. Exchange holds
 * the port lock for a send and its reply, but it does not acknowledge data replies. Only the
 * vend-valid status is answered with an ACK frame, which Command_Poll sends itself. Operation
 * commands count as done on ACK, and the inhibit setting counts as done when the device echoes the
 * command code.
 */
using System;
using System.IO.Ports;

namespace EvleLia.BillValidators
{
    //====================================================================================
    // Купюроприемник JCM, протокол ID003 (8E1)
    public class CBillValidatorID003 : CBillValidator
    //====================================================================================
    {
        const byte SYNC = 0xFC;
        const byte ACK  = 0x50;
        /// <summary>
        /// With this one-byte prefix, the reply header is two bytes, so ReceiveFrame accepts frames
        /// of 5 bytes or more. A status request goes out as FC 05 11 plus two CRC bytes.
        /// </summary>
        private static readonly byte[] m_Prefix = { SYNC };

        const byte CMD_STATUS_REQUEST = 0x11;
        const byte CMD_RESET          = 0x40;
        const byte CMD_STACK_1        = 0x41;
        const byte CMD_RETURN         = 0x43;
        const byte CMD_SET_INHIBIT    = 0xC3;

        // Рублевая таблица купюроприемника: коды номиналов 0x61, 0x62, ... по порядку
        private static readonly UInt32[] m_Denominations = { 10, 50, 100, 200, 500, 1000, 2000, 5000 };
        /// <summary>
        /// A denomination code minus FIRST_DENOMINATION gives the index into m_Denominations. For
        /// example, 0x63 - 0x61 = 2 gives 100.
        /// </summary>
        const byte FIRST_DENOMINATION = 0x61;

        //----------------------------------------------------------------------------
        public CBillValidatorID003(string sPort, int nPortSpeed)
        //----------------------------------------------------------------------------
        {
            // Even parity, like the ICT002 class and unlike CCNET.
            m_pPort = new CComPort(sPort, nPortSpeed, Parity.Even);
        }

        //----------------------------------------------------------------------------
        // Команда и ответ на нее; порт занят на весь обмен. Кадр - как в CCNET, без адреса.
        // Возвращает данные ответа (null - нет ответа или он испорчен)
        private byte[] Exchange(byte nCommand, params byte[] data)
        //----------------------------------------------------------------------------
        {
            lock (m_pPort)
            {
                m_pPort.Purge();
                // Purge before sending drops leftover input so that the reply read next belongs to
                // this command.
                if (!m_pPort.Send(CBillValidatorCashCode.MakeFrame(m_Prefix, nCommand, data)))
                    return null;
                // The reply body is returned as is. Unlike the CCNET Exchange, no ACK is sent
                // here.
                return CBillValidatorCashCode.ReceiveFrame(m_pPort, m_Prefix);
            }
        }

        //----------------------------------------------------------------------------
        // Операция подтверждается ACK, настройка - повтором команды
        private bool ExchangeAck(byte nCommand, params byte[] data)
        //----------------------------------------------------------------------------
        {
            byte[] reply = Exchange(nCommand, data);
            // Reset, stack and return succeed on the ACK byte. SET_INHIBIT succeeds when the
            // device sends back its own code 0xC3.
            return reply != null && (reply[0] == ACK || reply[0] == nCommand);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Poll(out EBillValidatorState State)
        //----------------------------------------------------------------------------
        {
            // Returns false only when no valid frame came back. Any status byte, known or not,
            // returns true.
            byte[] reply = Exchange(CMD_STATUS_REQUEST);
            if (reply == null)
            {
                State = EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED;
                return false;
            }

            // The first body byte is the status. The codes listed here are mapped one to one, and
            // every other code falls to UNDEFINED.
            switch (reply[0])
            {
                case 0x11: State = EBillValidatorState.BILLVALIDATOR_STATE_IDLING; break;
                case 0x12: State = EBillValidatorState.BILLVALIDATOR_STATE_ACCEPTING; break;
                case 0x13:
                    State = EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION;
                    // The escrow status carries the denomination code in its second byte. If that
                    // byte is missing or the code is outside 0x61–0x68, the value becomes 0.
                    int index = reply.Length > 1 ? reply[1] - FIRST_DENOMINATION : -1;
                    m_nBillValue = index >= 0 && index < m_Denominations.Length ? m_Denominations[index] : 0;
                    break;
                case 0x14: State = EBillValidatorState.BILLVALIDATOR_STATE_STACKING; break;
                case 0x15:
                    // Vend valid: купюра засчитана, устройство ждет ACK
                    State = EBillValidatorState.BILLVALIDATOR_STATE_BILL_STACKED;
                    // The ACK is sent under the port lock so that it cannot interleave with
                    // another thread's exchange. Its result is not checked, and the poll still
                    // reports BILL_STACKED.
                    lock (m_pPort)
                        m_pPort.Send(CBillValidatorCashCode.MakeFrame(m_Prefix, ACK, new byte[0]));
                    break;
                // Купюра уже засчитана на vend valid, она только доезжает до кассеты
                case 0x16: State = EBillValidatorState.BILLVALIDATOR_STATE_STACKING; break;
                case 0x17: State = EBillValidatorState.BILLVALIDATOR_STATE_REJECTING; break;
                case 0x18: State = EBillValidatorState.BILLVALIDATOR_STATE_RETURNING; break;
                case 0x19: State = EBillValidatorState.BILLVALIDATOR_STATE_HOLDING; break;
                case 0x1A: State = EBillValidatorState.BILLVALIDATOR_STATE_DISABLED; break;
                case 0x1B: State = EBillValidatorState.BILLVALIDATOR_STATE_INITIALIZE; break;
                case 0x40: State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP; break;
                case 0x41: State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_VALIDATOR; break;
                case 0x42: State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_STACKER; break;
                case 0x43: State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_FULL; break;
                case 0x44: State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_OUT_OF_POSITION; break;
                case 0x45: State = EBillValidatorState.BILLVALIDATOR_STATE_VALIDATOR_JAMMED; break;
                case 0x46: State = EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_JUMMED; break;
                case 0x47: State = EBillValidatorState.BILLVALIDATOR_STATE_PAUSE; break;
                case 0x48: State = EBillValidatorState.BILLVALIDATOR_STATE_CHEATED; break;
                case 0x49: State = EBillValidatorState.BILLVALIDATOR_STATE_FAILURE; break;
                case 0x4A: State = EBillValidatorState.BILLVALIDATOR_STATE_COMMUNICATION_ERROR; break;
                case 0x4B: State = EBillValidatorState.BILLVALIDATOR_STATE_INVALID_COMMAND; break;
                default:   State = EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED; break;
            }
            // m_nBillValue changes only on the escrow status and otherwise keeps the last escrow
            // value.
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Reset()
        //----------------------------------------------------------------------------
        {
            return ExchangeAck(CMD_RESET);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Enable()
        //----------------------------------------------------------------------------
        {
            // The inhibit data byte is 0 to allow accepting bills and 1 to block it, so Enable and
            // Disable differ only in that byte.
            return ExchangeAck(CMD_SET_INHIBIT, 0);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Disable()
        //----------------------------------------------------------------------------
        {
            return ExchangeAck(CMD_SET_INHIBIT, 1);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Stack()
        //----------------------------------------------------------------------------
        {
            // Stacking uses the first stack command, and the bill is counted later, when Poll sees
            // vend valid.
            return ExchangeAck(CMD_STACK_1);
        }

        //----------------------------------------------------------------------------
        public override bool Command_Return()
        //----------------------------------------------------------------------------
        {
            return ExchangeAck(CMD_RETURN);
        }
    }
}
