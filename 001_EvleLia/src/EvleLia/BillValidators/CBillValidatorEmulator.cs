/*
 * Stands in for a bill validator without any port by running a small state machine behind the same
 * commands. Command_Poll reports the current state first and only then moves on, so each passing
 * state such as INITIALIZE, STACKING or BILL_STACKED is seen by exactly one poll. While it idles,
 * a poll made 3000 ms or more after entering IDLING puts a 100 bill in escrow, which waits until
 * Stack or Return is called. Every state read or change happens under m_Lock.
 */
using System;

namespace EvleLia.BillValidators
{
    //====================================================================================
    // Эмулятор купюроприемника, без порта. После включения проходит сброс и инициализацию;
    // пока он разрешен, эмулируемый клиент каждые несколько секунд вставляет купюру в 100 рублей
    public class CBillValidatorEmulator : CBillValidator
    //====================================================================================
    {
        const UInt32 BILL_VALUE       = 100;
        const int    CUSTOMER_DELAY   = 3000;   // мс между купюрами

        /// <summary>
        /// The emulator starts in POWER_UP and reports it on every poll until Command_Reset moves
        /// it to INITIALIZE.
        /// </summary>
        private EBillValidatorState m_State = EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP;
        /// <summary>
        /// This field is set by each SetState call, so the customer delay in IDLING is measured
        /// from the moment that state was entered.
        /// </summary>
        private DateTime m_StateTime = DateTime.Now;
        /// <summary>
        /// The lock is a separate object because m_pPort is null here and cannot be locked on.
        /// </summary>
        private readonly object m_Lock = new object();

        //----------------------------------------------------------------------------
        public CBillValidatorEmulator()
        //----------------------------------------------------------------------------
        {
            m_pPort = null;
        }

        //----------------------------------------------------------------------------
        private void SetState(EBillValidatorState state)
        //----------------------------------------------------------------------------
        {
            m_State = state;
            m_StateTime = DateTime.Now;
        }

        //----------------------------------------------------------------------------
        // Сообщает текущее состояние; переходные состояния сменяются к следующему опросу
        public override bool Command_Poll(out EBillValidatorState State)
        //----------------------------------------------------------------------------
        {
            lock (m_Lock)
            {
                // State gets the value from before the switch, which is why a passing state is
                // reported once before it changes.
                State = m_State;
                switch (m_State)
                {
                    case EBillValidatorState.BILLVALIDATOR_STATE_INITIALIZE:
                    case EBillValidatorState.BILLVALIDATOR_STATE_BILL_STACKED:
                    case EBillValidatorState.BILLVALIDATOR_STATE_BILL_RETURNED:
                        // After a reset or a finished bill, the emulator goes back to IDLING or
                        // DISABLED depending on m_bEnabled, not on the last Enable or Disable
                        // call.
                        SetState(m_bEnabled ? EBillValidatorState.BILLVALIDATOR_STATE_IDLING : EBillValidatorState.BILLVALIDATOR_STATE_DISABLED);
                        break;
                    case EBillValidatorState.BILLVALIDATOR_STATE_STACKING:
                        SetState(EBillValidatorState.BILLVALIDATOR_STATE_BILL_STACKED);
                        break;
                    case EBillValidatorState.BILLVALIDATOR_STATE_RETURNING:
                        SetState(EBillValidatorState.BILLVALIDATOR_STATE_BILL_RETURNED);
                        break;
                    case EBillValidatorState.BILLVALIDATOR_STATE_IDLING:
                        // Example: entering IDLING at t = 0 gives polls at 1000 ms and 2000 ms
                        // that still report IDLING. The first poll at 3000 ms or later reports
                        // IDLING and moves the emulator to ESCROW_POSITION.
                        if ((DateTime.Now - m_StateTime).TotalMilliseconds >= CUSTOMER_DELAY)
                        {
                            // m_nBillValue is set before the state change, so the next poll that
                            // reports escrow already carries the value.
                            m_nBillValue = BILL_VALUE;
                            SetState(EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION);
                        }
                        break;
                }
            }
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Reset()
        //----------------------------------------------------------------------------
        {
            // A reset in any state, including escrow, drops straight to INITIALIZE.
            lock (m_Lock)
                SetState(EBillValidatorState.BILLVALIDATOR_STATE_INITIALIZE);
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Enable()
        //----------------------------------------------------------------------------
        {
            // Enable acts only from DISABLED and Disable only from IDLING. In any other state both
            // return true and change nothing.
            lock (m_Lock)
                if (m_State == EBillValidatorState.BILLVALIDATOR_STATE_DISABLED)
                    SetState(EBillValidatorState.BILLVALIDATOR_STATE_IDLING);
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Disable()
        //----------------------------------------------------------------------------
        {
            lock (m_Lock)
                if (m_State == EBillValidatorState.BILLVALIDATOR_STATE_IDLING)
                    SetState(EBillValidatorState.BILLVALIDATOR_STATE_DISABLED);
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Stack()
        //----------------------------------------------------------------------------
        {
            // Stack and Return act only while a bill is in escrow. The next two polls then report
            // STACKING then BILL_STACKED, or RETURNING then BILL_RETURNED.
            lock (m_Lock)
                if (m_State == EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION)
                    SetState(EBillValidatorState.BILLVALIDATOR_STATE_STACKING);
            return true;
        }

        //----------------------------------------------------------------------------
        public override bool Command_Return()
        //----------------------------------------------------------------------------
        {
            lock (m_Lock)
                if (m_State == EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION)
                    SetState(EBillValidatorState.BILLVALIDATOR_STATE_RETURNING);
            return true;
        }
    }
}
