/*
 * Base class for serial-port watchdog boards. Subclasses supply the device protocol through the
 * abstract Command_* methods and the expected identification reply, while this class owns the port
 * and a background polling thread. Start opens the port and asks the device to start its timer.
 * Only if that succeeds does it launch a thread that calls Command_Poll every m_nPollInterval ms.
 * Stop ends the thread and closes the port. isIAm probes a port by opening it, reading the
 * identification and closing it again.
 */
using System;
using System.Threading;
using System.Linq;
using System.IO.Ports;

namespace EvleLia.WatchDogs
{
    public abstract class CWatchDog
    {
        /// <summary>
        /// Shared by the polling thread and any command a caller invokes directly, such as the
        /// reset commands.
        /// </summary>
        protected CComPort  m_pPort;

        /// <summary>
        /// Milliseconds between polls; subclasses may set it in their constructor, before Start
        /// reads it through the thread.
        /// </summary>
        protected int       m_nPollInterval = 60000;

        private Thread      m_pThread;
        /// <summary>
        /// Volatile so the polling thread sees the value written by StopPolling on another thread.
        /// </summary>
        private volatile bool m_bTerminated;
        //*************************************************
        protected byte[] m_Identificator;

        public abstract byte[] Command_Identification();
        public abstract bool Command_StartTimer();
        public abstract bool Command_StopTimer();
        public abstract void Command_Poll();
        public abstract void Command_ResetModem();
        public abstract void Command_ResetPC();
        //*************************************************
        // работает только для отдельных плат
        protected CWatchDog(String sPortName, int nBaudRate, Parity nParity)
        {
            m_pPort = new CComPort(sPortName, nBaudRate, nParity);
        }
        //*************************************************
        // Деструктор
        ~CWatchDog()
        {
            m_pPort.Close();
        }
        //*************************************************
        public bool Start()
        {
            bool bRes = m_pPort.Open();
            // If the port opens but the device refuses to start its timer, Start still returns
            // true, but no polling thread runs.
            if (bRes)
            {
                StartPolling();
            }
            return bRes;
        }
        //*************************************************
        public void Stop()
        {
            StopPolling();
            m_pPort.Close();
        }
        //*************************************************
        protected void StartPolling()
        {
            // The thread is created only after the device acknowledges the timer start.
            if (Command_StartTimer())
            {
                m_bTerminated = false;
                // A background thread does not keep the process alive at exit.
                m_pThread = new Thread(ThreadProc) { IsBackground = true };
                m_pThread.Start();
            }
        }
        //*************************************************
        protected void StopPolling()
        {
            m_bTerminated = true;
            if (m_pThread != null)
            {
                // Interrupt wakes the thread from Sleep, or from its next blocking wait, and the
                // resulting ThreadInterruptedException ends ThreadProc; this call does not wait
                // for the thread to finish.
                m_pThread.Interrupt();
            }
            m_pThread = null;
        }
        //*************************************************
        private void ThreadProc()
        {
            try
            {
                while (!m_bTerminated)
                {
                    // Poll comes before Sleep, so the first poll is sent immediately after the
                    // timer starts.
                    Command_Poll();
                    Thread.Sleep(m_nPollInterval);
                }
            }
            catch (ThreadInterruptedException)
            {
            }
        }
        //*************************************************
        public bool isIAm()
        {
            if (m_pPort.Open())
            {

                // A timed-out or wrong reply leaves a buffer that differs from m_Identificator, so
                // the check fails.
                byte[] lpBufferID = Command_Identification();

                m_pPort.Close();

                // SequenceEqual requires the same length and every byte equal.
                return lpBufferID.SequenceEqual(m_Identificator);
            }
            return false;
        }
        //*************************************************
        public static CWatchDog CreateWatchdog(String sWatchdogName, String sPort)
        {
            CWatchDog pWatchdog = null;

            // Names must match exactly; any other name returns null.
            switch (sWatchdogName)
            {
                case "OSMP1":
                    pWatchdog = new CWatchDogOSMP1(sPort);
                    break;
                case "Штрих CrossPC 2":
                    pWatchdog = new CWatchDogShtrihCrossPC2(sPort);
                    break;
                default:
                    break;
            }
            return pWatchdog;
        }
    }
}
