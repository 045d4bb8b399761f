/*
 * Provides the common base for bill validators: a factory picks a device-specific subclass or an
 * emulator from a name, and the base class runs a background polling thread that drives the
 * subclass's abstract Command_ methods. Each poll yields a state. When a bill sits in escrow, the
 * thread stacks or returns it according to the enabled flag and the flags set by Stack() and
 * Return(). It then raises OnStateChanged when the state changes or a notification is forced.
 * Polling runs between OpenPortAndStartPolling and StopPollingAndClosePort, and m_LastState,
 * m_bEnabled and the pending flags are shared between the caller's thread and the polling thread.
 */
using System;
using System.Threading;

namespace EvleLia.BillValidators
{
    //====================================================================================
    public abstract class CBillValidator
    //====================================================================================
    {
        //----------------------------------------------------------------------------
        public enum EBillValidatorState
        //----------------------------------------------------------------------------
        {
            BILLVALIDATOR_STATE_POWER_UP,
            BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_VALIDATOR,
            BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_STACKER,
            BILLVALIDATOR_STATE_INITIALIZE,
            BILLVALIDATOR_STATE_IDLING,
            BILLVALIDATOR_STATE_ACCEPTING,
            BILLVALIDATOR_STATE_STACKING,
            BILLVALIDATOR_STATE_RETURNING,
            BILLVALIDATOR_STATE_DISABLED,
            BILLVALIDATOR_STATE_HOLDING,
            BILLVALIDATOR_STATE_DEVICE_BUSY,
            BILLVALIDATOR_STATE_REJECTING,
            BILLVALIDATOR_STATE_DROP_CASSETE_FULL,
            BILLVALIDATOR_STATE_DROP_CASSETE_OUT_OF_POSITION,
            BILLVALIDATOR_STATE_VALIDATOR_JAMMED,
            BILLVALIDATOR_STATE_DROP_CASSETE_JUMMED,
            BILLVALIDATOR_STATE_CHEATED,
            BILLVALIDATOR_STATE_PAUSE,
            BILLVALIDATOR_STATE_FAILURE,
            BILLVALIDATOR_STATE_ESCROW_POSITION,
            BILLVALIDATOR_STATE_BILL_STACKED,
            BILLVALIDATOR_STATE_BILL_RETURNED,
            BILLVALIDATOR_STATE_COMMUNICATION_ERROR,
            BILLVALIDATOR_STATE_INVALID_COMMAND,
            BILLVALIDATOR_STATE_UNDEFINED,
        };

        //----------------------------------------------------------------------------
        public class StateChangedEventArgs : EventArgs
        //----------------------------------------------------------------------------
        {
            public EBillValidatorState State { get; private set; }
            public UInt32 Bill { get; private set; }
            /// <summary>
            /// The bill value defaults to 0; the polling thread always passes whatever m_nBillValue
            /// holds at the moment of the event.
            /// </summary>
            public StateChangedEventArgs(EBillValidatorState state, UInt32 bill = 0)
            {
                State = state;
                Bill = bill;
            }
        }

        //--------- Events and delegates
        public delegate void StateChangedEventHandler(Object sender, StateChangedEventArgs e);
        /// <summary>
        /// Raised on the polling thread and invoked synchronously, so handlers run on that thread
        /// and a slow handler delays the next poll.
        /// </summary>
        public event StateChangedEventHandler OnStateChanged;

        //----------------------------------------------------------------------------
        public static CBillValidator CreateBillValidator(string sBillValidatorName, string sPort, string sPortSpeed)
        //----------------------------------------------------------------------------
        {
            CBillValidator pBillValidator = null;
            // Fallback speed, kept only when parsing fails; in that case the emulator, which takes
            // no speed, is created.
            int portSpeed = 9600;
            try
            {
                portSpeed = Int32.Parse(sPortSpeed);
            }
            catch(FormatException)
            {
                // A speed that is not a number (for example "abc") replaces the name with a value
                // matching no case below, so the emulator is chosen even when a real model was
                // named; a null or out-of-range speed throws ArgumentNullException or
                // OverflowException instead, and those are not caught here.
                sBillValidatorName = "Эмулятор купюроприемника";
            }

            // Names match exactly and case-sensitively: ("ID003", "COM3", "19200") gives an ID003
            // device on COM3 at 19200, while "id003" or any unknown name falls to the emulator.
            switch (sBillValidatorName)
            {
                case "CashCode":
                    pBillValidator = new CBillValidatorCashCode(sPort, portSpeed);
                    break;
                case "ID003":
                    pBillValidator = new CBillValidatorID003(sPort, portSpeed);
                    break;
                case "ICT002":
                    pBillValidator = new CBillValidatorICT002(sPort, portSpeed);
                    break;
                default:
                    pBillValidator = new CBillValidatorEmulator();
                    break;
            }

            return pBillValidator;
        }

        //----------------------------------------------------------------------------
        public static string GetStateString(EBillValidatorState state)
        //----------------------------------------------------------------------------
        {
            // Only error states get a message; failure and communication error share one text, and
            // every other state yields an empty string.
            switch (state)
            {
                case EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_FULL:
                    return "Купюроприемник переполнен";
                case EBillValidatorState.BILLVALIDATOR_STATE_VALIDATOR_JAMMED:
                    return "Замятие купюры в валидаторе";
                case EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_JUMMED:
                    return "Замятие купюры в кассете";
                case EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED:
                    return "Нет ответа от купюроприемника";
                case EBillValidatorState.BILLVALIDATOR_STATE_FAILURE:
                case EBillValidatorState.BILLVALIDATOR_STATE_COMMUNICATION_ERROR:
                    return "Ошибка купюроприемника";
                default:
                    return string.Empty;
            }
        }

        //----------------------------------------------------------------------------
        public bool OpenPortAndStartPolling()
        //----------------------------------------------------------------------------
        {
            bool ret = false;
            
            // A device with a port starts polling only if the port opens; when Open returns false
            // no thread is started and false is returned.
            if (m_pPort != null)
            {
                ret = m_pPort.Open();
                if (ret)
                    StartPolling();
            }
            else
            {
                // Устройство без порта (эмулятор) работает всегда, как принтер без порта в CPrinterCOM.OpenPort
                StartPolling();
                ret = true;
            }

            return ret;
        }

        //----------------------------------------------------------------------------
        public void StopPollingAndClosePort()
        //----------------------------------------------------------------------------
        {
            // Polling stops first so the thread has ended, or been aborted, before its port is
            // closed; StopPolling also sends the disable command while the port is still open.
            StopPolling();
            if (m_pPort != null)
                m_pPort.Close();
            // Resetting the cached state makes GetState report UNDEFINED until polling runs again.
            m_LastState = EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED;
        }

        //----------------------------------------------------------------------------
        public void Enable()
        //----------------------------------------------------------------------------
        {
            // The flag follows the command's result, so if enabling fails the polling thread keeps
            // returning any bill that reaches escrow.
            m_bEnabled = Command_Enable();
        }

        //----------------------------------------------------------------------------
        public void Disable()
        //----------------------------------------------------------------------------
        {
            // The flag is cleared before the command is sent, so escrowed bills are returned by
            // the polling thread even if the disable command fails.
            m_bEnabled = false;
            Command_Disable();
        }

        //----------------------------------------------------------------------------
        public void Stack()
        //----------------------------------------------------------------------------
        {
            // Only records the request; the polling thread sends Command_Stack on the next poll
            // that reports ESCROW_POSITION while enabled, and the flag stays set until then, so it
            // can apply to a later bill.
            pendingStack = true;
        }

        //----------------------------------------------------------------------------
        public void Return()
        //----------------------------------------------------------------------------
        {
            // Deferred the same way as Stack; if both flags are set, stacking wins at escrow and
            // this flag stays set for a later bill.
            pendingReturn = true;
        }

        //----------------------------------------------------------------------------
        protected void StartPolling()
        //----------------------------------------------------------------------------
        {
            // Cleared before the thread starts so the loop does not exit at once after an earlier
            // StopPolling.
            Terminated = false;

            m_pThread = new Thread(this.ThreadProc);
            m_pThread.Start();
        }

        //----------------------------------------------------------------------------
        protected void StopPolling()
        //----------------------------------------------------------------------------
        {
            // Disable runs first, so any bill reaching escrow while the thread winds down is
            // returned rather than stacked.
            Disable();
            Terminated = true;
            if (m_pThread != null)
            {
                // The loop checks Terminated only between iterations, and one iteration can sleep
                // the poll interval plus 3000 ms after INITIALIZE, so the 1000 ms wait can expire
                // and the thread is then aborted.
                if (!m_pThread.Join(1000))
                    m_pThread.Abort();
            }
            m_pThread = null;
        }

        //--------------------------------------------------------------------------
        private void ThreadProc()
        //--------------------------------------------------------------------------
        {
            EBillValidatorState newState;
            // Starts true so the first poll always raises OnStateChanged, even when it matches the
            // cached state.
            bool forceNotify = true;

            for (;!Terminated;)
            {
                try
                {
                    // Reopens a port that has been closed; any exception is swallowed and the poll
                    // below still runs.
                    if (m_pPort != null && !m_pPort.isOpened())
                        m_pPort.Open();
                }
                catch { }

                Thread.Sleep(m_nPollInterval);
                // The return value is ignored; only the state written to newState drives the logic
                // below.
                Command_Poll(out newState);

                // обработка купюр в зоне считывания - стек либо возврат
                switch (newState)
                {
                    // Escrow handling comes before the notification, so a handler that calls
                    // Stack() on an ESCROW_POSITION event is served on the next poll if the bill
                    // is still in escrow; while disabled the bill is returned without touching the
                    // pending flags.
                    case EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION:
                        if (m_bEnabled)
                        {
                            if (pendingStack)
                            {
                                pendingStack = false;
                                Command_Stack();
                            }
                            else if (pendingReturn)
                            {
                                pendingReturn = false;
                                Command_Return();
                            }
                        }
                        else
                            Command_Return();
                        break;

                    case EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED:
                        forceNotify = true;       // вызываем оповещение OnStateChanged даже если состояние не изменилось, чтобы обновить сообщение в окне оплаты
                        break;
                }

                // уведомление о смене состояния
                if ((m_LastState != newState) || forceNotify)
                {
                    // Example: with IDLING cached and ACCEPTING polled, the new state is stored
                    // and one event is raised; a following poll that again returns ACCEPTING
                    // raises nothing.
                    m_LastState = newState;
                    StateChangedEventArgs oArgs = new StateChangedEventArgs(m_LastState, m_nBillValue);
                    OnStateChanged(this, oArgs);

                    switch (m_LastState)
                    {
                        case EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP:
                        case EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_VALIDATOR:
                        case EBillValidatorState.BILLVALIDATOR_STATE_POWER_UP_WITH_BILL_IN_STACKER:
                            // A reset is sent on the transition into any power-up state; if the
                            // state stays the same, no repeated reset is sent.
                            Command_Reset();
                            break;
                        case EBillValidatorState.BILLVALIDATOR_STATE_INITIALIZE:
                            // Holds the polling thread for 3 s while the device initializes, which
                            // also delays StopPolling's join.
                            Thread.Sleep(3000);
                            break;
                    }
                }
                // Cleared after each iteration; UNDEFINED sets it again on every poll, so that
                // state is reported repeatedly.
                forceNotify = false;
            }
        }

        //----------------------------------------------------------------------------
        public EBillValidatorState GetState()
        //----------------------------------------------------------------------------
        {
            // Returns the state cached by the polling thread, not a fresh poll.
            return m_LastState;
        }

        //----------------------------------------------------------------------------
        public abstract bool Command_Poll(out EBillValidatorState State);
        /// <summary>
        /// Implemented per device: Poll, Stack, Return and Reset are called from the polling
        /// thread, while Enable and Disable run on the caller's thread, with Disable also called
        /// from StopPolling.
        /// </summary>
        public abstract bool Command_Stack();
        public abstract bool Command_Return();
        public abstract bool Command_Reset();
        public abstract bool Command_Enable();
        public abstract bool Command_Disable();
        //----------------------------------------------------------------------------

        protected CComPort m_pPort;

        protected UInt32 m_nBillValue;
        /// <summary>
        /// UNDEFINED until the first poll and again after StopPollingAndClosePort.
        /// </summary>
        protected EBillValidatorState m_LastState = EBillValidatorState.BILLVALIDATOR_STATE_UNDEFINED;
        /// <summary>
        /// Milliseconds slept before each poll; subclasses can change it.
        /// </summary>
        protected int m_nPollInterval = 100;
        protected bool m_bEnabled;

        private Thread m_pThread;
        private bool Terminated;
        private bool pendingStack = false;
        private bool pendingReturn = false;
    }
}
