/*
 * Wraps a SerialPort fixed at 8 data bits and one stop bit, and turns its exceptions into bool or
 * sentinel results so callers check return values instead of catching. Open opens the port and
 * clears both buffers. Send sets a write timeout scaled by length and baud rate. Receive loops
 * until the requested count arrives or a read fails. The read timeout starts at 1000 ms and can be
 * changed with SetReadTimeout. Send, Receive and ReadByte report failure when the port has not
 * been opened.
 */
using System;
using System.IO.Ports;

namespace EvleLia
{
    public sealed class CComPort : IDisposable
    {
        /// <summary>
        /// Created in the constructor and released in Dispose; every other member works on this one
        /// instance.
        /// </summary>
        private SerialPort comPort;
        //*************************************************
        // Constructor
        public CComPort(String sPortName, Int32 nBaudRate, Parity pParity, bool bHardware = false)
        {
            // Only the name, baud rate and parity are configurable; data bits and stop bits are
            // fixed here.
            comPort                 = new SerialPort(sPortName, nBaudRate, pParity, 8, StopBits.One);
            // With bHardware true, RTS and DTR are both raised while the port is open; false
            // leaves both lines low.
            comPort.RtsEnable       = bHardware;
            comPort.DtrEnable       = bHardware;
            comPort.ReadTimeout     = 1000;     // 1 секунда
        }
        //*************************************************
        // Деструктор
        public void Dispose()
        {
            comPort.Dispose();
        }
        //*************************************************
        // Транслировать сигналы устройства (CD-DSR-CTS) удается не всегда
        // (
        // (DSR - 0, CD - 1, CTS - 0) - Штрих ПРО
        // )
        public bool DsrHolding()
        {
            bool bResult = false;

            try
            {
                // Reading DsrHolding on a closed port throws InvalidOperationException, which is
                // swallowed so the result stays false.
                bResult = comPort.DsrHolding;
            }
            catch (InvalidOperationException)
            {
            }

            return bResult;
        }
        //*************************************************
        // сброс таймаута чтения
        public void SetReadTimeout(int timeout)
        {
            comPort.ReadTimeout = timeout;
        }
        //*************************************************
        // открывает порт
        public bool Open()
        {
            // Every exception from opening or discarding is swallowed; the result comes from
            // IsOpen, so a port that failed to open returns false, while one that opened but
            // failed to discard still returns true.
            try
            {
                comPort.Open();
                // Clearing right after opening drops bytes that were already waiting, so the first
                // reply read belongs to the first command sent.
                comPort.DiscardInBuffer();
                comPort.DiscardOutBuffer();
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch
            {
            }

            return comPort.IsOpen;
        }
        //*************************************************
        // закрывает порт
        public void Close()
        {
            comPort.Close();
        }
        //*************************************************
        public bool isOpened()
        {
            return comPort.IsOpen;
        }
        //*************************************************
        public bool Purge()
        {
            // On a closed port nothing is touched and false is returned.
            if (comPort.IsOpen)
            {
                comPort.DiscardInBuffer();
                comPort.DiscardOutBuffer();
                return true;
            }
            return false;
        }
        //*************************************************
        // передаёт указанный блок данных
        public bool Send(byte[] lpData, int nOffset, int nDataLength)
        {
            bool bRes = true;

            try
            {
                // Timeout in ms is 14300 times the byte count divided by the baud rate, with a
                // floor of 200. For example, 4 bytes at 9600 baud gives 57200 / 9600 = 5, so 200
                // is used; 1000 bytes at 2400 baud gives 5958.
                comPort.WriteTimeout = Math.Max(14300 * nDataLength / comPort.BaudRate, 200);
                comPort.Write(lpData, nOffset, nDataLength);
            }
            catch
            {
                // A timeout, a closed port or bad arguments all end up here as false.
                bRes = false;
            }

            return bRes;
        }
        //*************************************************
        // передаёт массив данных
        public bool Send(byte[] lpData)
        {
            // The array's Length is read before the try in the other overload, so a null array
            // throws here instead of returning false.
            return Send(lpData, 0, lpData.Length);
        }
        //*************************************************
        public bool Receive(byte[] lpBuffer, int nOffset, int nBytesToRead)
        {
            bool bRes           = true;
            int  receivedBytes  = 0;

            try
            {
                // Read may return fewer bytes than asked for, so the loop keeps going. Each call
                // can wait up to ReadTimeout, so the total wait can exceed it. A count of zero
                // skips the loop and returns true.
                while (receivedBytes < nBytesToRead)
                    receivedBytes += comPort.Read(lpBuffer, nOffset + receivedBytes, nBytesToRead - receivedBytes);
            }
            catch
            {
                // On timeout or error, the partial data and the rest of the input buffer of an
                // open port are dropped, so the next exchange starts from an empty buffer.
                bRes = false;
                if (comPort.IsOpen)
                    comPort.DiscardInBuffer();
            }

            return bRes;
        }
        //*************************************************
        public int ReadByte()
        {
            try
            {
                return comPort.ReadByte();
            }
            catch
            {
                // -2 lies outside the byte range 0–255, so callers can tell a timeout or a closed
                // port apart from any received value.
                return -2;
            }
        }
        //*************************************************
        public bool WriteByte(byte data)
        {
            byte[] t = {data};
            // Goes through Send, so a single byte gets the 200 ms write timeout floor.
            return Send(t, 0, 1);
        }
        //*************************************************
        //*************************************************
        //*************************************************
        //*************************************************
    }
}
