/*
 * Drives a card payment terminal over either TCP or a serial line by exchanging text messages.
 * Each message starts with a two-character command code, a ten-digit id and two hex digits giving
 * the data length. Every public operation builds one command and hands it to SendCommand.
 * SendCommand opens a fresh PosJob connection, sends a login first when no id is known yet, writes
 * the command, and then feeds each reply to HandleMessage until that method signals the end.
 * HandleMessage fills the caller's result object, updates the shared id and the receipt line
 * buffer, and drives the status form. The serial transport adds an ENQ/ACK handshake,
 * DLE-STX/DLE-ETX framing and an XOR check byte; the socket transport sends the text as it is.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using NLog;
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace EvleLia.POS
{
    /// <summary>
    /// Implements CPOS for one terminal. Instances keep mutable state (the last id seen and the
    /// partial receipt text) in plain fields with no locking, and every command reads and writes
    /// that state.
    /// </summary>
    class CPOSUCS : CPOS
    {
        /// <summary>
        /// GetAcquirer returns this value, so every result object this class creates is tagged with
        /// it.
        /// </summary>
        public const string DEVICE_ID = "ucs";
        public const string CONNECT_TYPE_TCPIP = "TCP/IP";
        public const string CONNECT_TYPE_COM = "COM";

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matches a receipt made of a first line, then one or more whole lines captured as group
        /// 1, then a line containing "T " followed by eight digits. RemoveAddress cuts group 1 out,
        /// keeping the first line and the line with the number.
        /// </summary>
        protected static Regex m_AddressRegexp = new Regex(@"^.+\n((?:.+\n)+).+T \d{8}");
        /// <summary>
        /// Finds operation rows in a full report. Group 1 is a number; groups 2 to 4 are day, month
        /// and a two- or four-digit year separated by dots or slashes; groups 5 and 6 are hours and
        /// minutes; group 8 holds optional seconds; group 9 is a digit run read as the status. Two
        /// lines further on, group 10 is the first decimal amount that follows non-digit text.
        /// </summary>
        protected static Regex m_FullReportRegex = new Regex(@"(\d+) +(\d\d)[\./](\d\d)[\./](\d{2,4}) +(\d\d):(\d\d)(:(\d\d))? +(\d+).+\n.+\n[^\d]+(\d+(?:\.\d+)?)");

        /// <summary>
        /// Transport for one command exchange: the caller opens it, writes whole text messages,
        /// reads one reply per ReadMessage call and then disposes it. CommandTimeout is the read
        /// timeout for the next reply, and HandleMessage may raise it between reads. IgnoreErrors
        /// is read only by the serial transport, while it waits for a reply to start.
        /// </summary>
        private abstract class PosJob : IDisposable
        {
            /// <summary>
            /// Two-character command, ten-digit id and two hex digits of data length. Both
            /// transports and HandleMessage rely on this layout.
            /// </summary>
            public const int HEADER_LENGTH = 14;
            /// <summary>
            /// Code page 1251 is single-byte, so character counts equal byte counts. The socket
            /// reader depends on this when it compares StringBuilder lengths with the byte length
            /// given in the header.
            /// </summary>
            protected static readonly Encoding m_encoding = Encoding.GetEncoding(1251);
            private bool disposed = false;
            public int CommandTimeout;
            public bool IgnoreErrors = false;

            protected abstract void FreeManagedResources();
            public abstract void Open();
            public abstract bool IsOpened();
            public abstract void Close();
            protected abstract void SetReadTimeout(int timeout);
            protected abstract void SetWriteTimeout(int timeout);

            public abstract bool ReadMessage(out string msg);
            public abstract bool WriteMessage(string msg);

            /// <summary>
            /// Frees the socket or port the first time it is called; later calls do nothing.
            /// </summary>
            public void Dispose()
            {
                if (!disposed)
                {
                    FreeManagedResources();
                    disposed = true;
                }
            }

            public static PosJob Factory(string connectType, string ipAddress, int ipPort, string comPort)
            {
                // Only an exact match with CONNECT_TYPE_COM selects the serial port. Any other
                // string, including CONNECT_TYPE_TCPIP, null or empty, gives a socket transport.
                if (connectType == CONNECT_TYPE_COM)
                    return new PosJobCom(comPort);
                else
                    return new PosJobSocket(ipAddress, ipPort);
            }

        }

        /// <summary>
        /// Sends messages unframed over TCP and splits the incoming byte stream into messages using
        /// the length in each header. Bytes received beyond the end of one message stay in m_sb for
        /// the next ReadMessage call.
        /// </summary>
        private class PosJobSocket : PosJob
        {
            protected string m_ip;
            protected Int32 m_port;
            protected Socket socket;

            /// <summary>
            /// m_sb holds received text not yet returned to the caller. m_buf is the receive chunk,
            /// so one Receive call takes in at most 200 bytes.
            /// </summary>
            protected StringBuilder m_sb = new StringBuilder(200);
            protected byte[] m_buf = new byte[200];

            public PosJobSocket(string ip, int port)
            {
                // Creates an IPv4-only TCP socket; the connection itself is made in Open.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_ip = ip;
                m_port = port;
            }

            protected override void FreeManagedResources()
            {
                socket.Dispose();
            }

            public override void Open()
            {
                socket.Connect(m_ip, m_port);
            }

            public override bool IsOpened()
            {
                return socket.Connected;
            }

            public override void Close()
            {
                socket.Close();
            }

            protected override void SetReadTimeout(Int32 timeout)
            {
                socket.ReceiveTimeout = timeout;
            }

            protected override void SetWriteTimeout(Int32 timeout)
            {
                socket.SendTimeout = timeout;
            }

            /// <summary>
            /// Always reports success. A failed send surfaces as an exception, which SendCommand
            /// catches.
            /// </summary>
            public override bool WriteMessage(string msg)
            {
                socket.Send(m_encoding.GetBytes(msg));
                return true;
            }

            public override bool ReadMessage(out string msg)
            {
                msg = string.Empty;
                // The timeout applies to each Receive call. If no data arrives within it, Receive
                // throws a SocketException instead of returning, and that exception goes up
                // through HandleMessage to SendCommand.
                SetReadTimeout(CommandTimeout);
                // A message already whole in m_sb from the previous call is returned before
                // anything more is received.
                int readed = 0;
                do
                {
                    // On the first pass readed is 0, so nothing is appended; each later pass
                    // appends the chunk just received. Decoding chunk by chunk is sound because
                    // the code page is single-byte.
                    m_sb.Append(m_encoding.GetString(m_buf, 0, readed));
                    if (m_sb.Length >= HEADER_LENGTH)
                    {
                        // Characters 12 and 13 hold the hex data length, so a message is 14 to 269
                        // characters long. For example, a length field of "1A" means 26 data
                        // characters and a 40-character message.
                        byte len = byte.Parse(m_sb.ToString(12, 2), NumberStyles.HexNumber);
                        if (m_sb.Length >= HEADER_LENGTH + len)
                        {
                            msg = m_sb.ToString(0, HEADER_LENGTH + len);
                            // Only the returned message is removed; anything after it stays
                            // buffered.
                            m_sb.Remove(0, HEADER_LENGTH + len);
                            return true;
                        }
                    }
                } while ((readed = socket.Receive(m_buf)) > 0);

                return false;
            }

        }
        /// <summary>
        /// Serial transport at 9600 baud, 8 data bits, no parity and one stop bit. Each message is
        /// a session: the sender announces with ENQ, waits for ACK, sends a DLE STX ... DLE ETX
        /// frame with an XOR check byte, waits for ACK and closes with EOT. A NAK or silence leads
        /// to at most three attempts at each stage.
        /// </summary>
        private class PosJobCom : PosJob
        {
            protected SerialPort serial;

            /// <summary>
            /// ReadByte returns this on a timeout. Being negative, it can never equal a received
            /// byte value from 0 to 255.
            /// </summary>
            const int TIMEOUT = -2;

            const byte STX = 0x02;
            const byte ETX = 0x03;
            const byte EOT = 0x04;
            const byte ENQ = 0x05;
            const byte ACK = 0x06;
            const byte DLE = 0x10;
            const byte NAK = 0x15;

            /// <summary>
            /// Milliseconds. Used as the write timeout for single control bytes and as the lower
            /// limit of the write timeout for whole frames.
            /// </summary>
            const int MIN_WRITE_TIMEOUT = 200;

            /// <summary>
            /// Read timeout used while waiting for ACK or NAK after ENQ or after a frame, and while
            /// waiting for STX right after a DLE.
            /// </summary>
            const int ACK_NAK_TIMEOUT = 4000; // [FSCOM-4] 2018-07-04 Увеличение времени ожидания подтверждения сообщения
            /// <summary>
            /// Limit on how long the reader waits for a frame to begin after acknowledging ENQ or
            /// after sending a NAK. It serves both as the read timeout and as the limit checked on
            /// the Stopwatch.
            /// </summary>
            const int T1_TIMEOUT = 5000; // [FSCOM-4] 2018-07-04 Введение таймера Т1
            /// <summary>
            /// Per-byte read timeout inside a frame body; a longer gap counts as a failed frame.
            /// </summary>
            const int T2_TIMEOUT = 200; // [FSCOM-4] 2018-07-04 Введение таймера Т2

            public PosJobCom(string portName)
            {
                serial = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
            }

            protected override void FreeManagedResources()
            {
                serial.Dispose();
            }

            public override void Open()
            {
                serial.Open();
            }

            public override bool IsOpened()
            {
                return serial.IsOpen;
            }

            public override void Close()
            {
                serial.Close();
            }

            protected override void SetReadTimeout(int timeout)
            {
                serial.ReadTimeout = timeout;
            }

            protected override void SetWriteTimeout(int timeout)
            {
                serial.WriteTimeout = timeout;
            }

            /// <summary>
            /// Steps on the sending side. WriteMessage walks through them in order and loops back
            /// to WriteEnq or WriteMessage when it retries.
            /// </summary>
            enum WriteState
            {
                WriteFirstEot,

                WriteEnq,
                ReadEnqConfirmation,

                WriteMessage,
                ReadMessageConfirmation,

                WriteEot,

                End
            }

            /// <summary>
            /// Returns true only when the terminal ACKs the frame. Three failed ENQs or three
            /// failed frames end the session with EOT and return false. An EOT from the terminal at
            /// either wait ends the session at once, without sending EOT back.
            /// </summary>
            public override bool WriteMessage(string msg)
            {
                bool retval = false;

                bool cycle = true;

                byte enq_cnt = 0;
                byte msg_cnt = 0;

                // DLE, STX, body, DLE, ETX, LRC
                byte[] buffer = new byte[m_encoding.GetByteCount(msg) + 5];
                // GetBytes writes the body from offset 2 and returns its byte count, which is the
                // span the check byte covers. Example: body bytes 0x31 0x32 give a check byte of
                // 0x31 xor 0x32 = 0x03, so the frame is 10 02 31 32 10 03 03.
                int index = m_encoding.GetBytes(msg, 0, msg.Length, buffer, 2);
                buffer[0] = DLE;
                buffer[1] = STX;
                buffer[buffer.Length - 3] = DLE;
                buffer[buffer.Length - 2] = ETX;
                buffer[buffer.Length - 1] = CalcLRC(buffer, 2, index);

                // Stale bytes from earlier traffic are dropped, so the first byte read belongs to
                // this session.
                serial.DiscardOutBuffer();
                serial.DiscardInBuffer();

                WriteState state = WriteState.WriteFirstEot;
                while (cycle)
                {
                    switch (state)
                    {
                        case WriteState.WriteFirstEot:
                            SetWriteTimeout(MIN_WRITE_TIMEOUT);
                            WriteByte(EOT);
                            Thread.Sleep(50); // задержка, чтобы ПО POSUCS очистило буферы
                            state = WriteState.WriteEnq;
                            break;

                        case WriteState.WriteEnq:
                            SetWriteTimeout(MIN_WRITE_TIMEOUT);
                            WriteByte(ENQ);
                            state = WriteState.ReadEnqConfirmation;
                            break;

                        // A timeout or NAK counts as one of the three ENQ attempts; after the
                        // third attempt the session is closed with EOT.
                        case WriteState.ReadEnqConfirmation:
                            SetReadTimeout(ACK_NAK_TIMEOUT);
                            int enqconfirm = ReadByte();
                            switch (enqconfirm)
                            {
                                case TIMEOUT:
                                case NAK:
                                    if ((++enq_cnt) == 3)
                                        state = WriteState.WriteEot;
                                    else
                                        state = WriteState.WriteEnq;
                                    break;
                                case EOT:
                                    state = WriteState.End;
                                    break;
                                case ACK:
                                    state = WriteState.WriteMessage;
                                    break;
                                // Any other byte leaves the state unchanged, so the next pass
                                // reads again without counting an attempt. As long as unexpected
                                // bytes keep arriving, the loop keeps reading.
                                default:
                                    logger.Debug("Readed unexpected value: {0}", enqconfirm);
                                    break;
                            }
                            break;

                        case WriteState.WriteMessage:
                            // The timeout grows with the frame size. At 9600 baud, a 100-byte
                            // frame gives 12000*100/9600 = 125, which is raised to the 200 ms
                            // minimum; a 300-byte frame gives 375 ms.
                            SetWriteTimeout(Math.Max(12000 * buffer.Length / serial.BaudRate, MIN_WRITE_TIMEOUT));
                            serial.Write(buffer, 0, buffer.Length);
                            state = WriteState.ReadMessageConfirmation;
                            break;

                        case WriteState.ReadMessageConfirmation:
                            SetReadTimeout(ACK_NAK_TIMEOUT);
                            int readed = ReadByte();
                            switch (readed)
                            {
                                case TIMEOUT:
                                case NAK:
                                    // сбрасываем активность линии.
                                    serial.DiscardOutBuffer();
                                    serial.DiscardInBuffer();
                                    // Every retry resends the same buffer; the third NAK or
                                    // timeout ends the session with EOT.
                                    if ((++msg_cnt) == 3)
                                        state = WriteState.WriteEot;
                                    else
                                        state = WriteState.WriteMessage;
                                    break;
                                case EOT:
                                    state = WriteState.End;
                                    break;
                                // retval is set before the closing EOT, so the result stays true
                                // even if that EOT write times out, because WriteByte only logs
                                // write timeouts.
                                case ACK:
                                    retval = true;
                                    state = WriteState.WriteEot;
                                    break;
                                default:
                                    logger.Debug("Readed unexpected value: {0}", readed);
                                    break;
                            }
                            break;

                        case WriteState.WriteEot:
                            SetWriteTimeout(MIN_WRITE_TIMEOUT);
                            WriteByte(EOT);
                            state = WriteState.End;
                            break;

                        case WriteState.End:
                            cycle = false;
                            break;
                    }
                }
                return retval;
            }

            /// <summary>
            /// XOR of count bytes starting at index; a count of 0 gives 0.
            /// </summary>
            protected byte CalcLRC(byte[] buffer, int index, int count)
            {
                byte lrc = 0;
                for (int i = index; i < (index + count); i++)
                    lrc ^= buffer[i];
                return lrc;
            }

            /// <summary>
            /// Turns a read timeout into TIMEOUT so the state machines can switch on it. Other
            /// exceptions, such as IOException, go to the caller.
            /// </summary>
            protected int ReadByte()
            {
                try
                {
                    return serial.ReadByte();
                }
                catch (TimeoutException)
                {
                    logger.Debug("Read TIMEOUT.");
                    return TIMEOUT;
                }
            }

            /// <summary>
            /// A write timeout is only logged, so a control byte that could not be sent does not
            /// stop the state machine.
            /// </summary>
            protected void WriteByte(byte n)
            {
                try
                {
                    byte[] temp = new byte[1] { n };
                    serial.Write(temp, 0, temp.Length);
                }
                catch (TimeoutException)
                {
                    logger.Debug("Write TIMEOUT.");
                }
            }

            /// <summary>
            /// Steps on the receiving side. ReadMessage can go from ReadCrc back to ReadDle to
            /// accept another frame in the same session.
            /// </summary>
            enum ReadState
            {
                ReadEnq,
                WriteAck,

                ReadDle,
                ReadStx,

                ReadUntilDle,
                ReadUntilEtx,

                ReadCrc,

                AbortSession,
                End
            }

            /// <summary>
            /// Waits for the terminal to start a session, acknowledges its ENQ, then receives
            /// frames and ACKs each one whose check byte matches. msg holds the last accepted
            /// frame. The result is true once a frame has been accepted and the line then goes
            /// quiet or the terminal sends EOT. An aborted session returns false.
            /// </summary>
            public override bool ReadMessage(out string msg)
            {
                bool retval = false;
                msg = string.Empty;

                ReadState state = ReadState.ReadEnq;
                try
                {
                    bool cycle = true;
                    // error_cnt counts missing or wrong bytes while waiting for ENQ. msg_cnt
                    // counts frame attempts, accepted and failed together, and the session aborts
                    // when it reaches three.
                    byte error_cnt = 0;
                    byte msg_cnt = 0;

                    // Holds only the frame body, without DLE, STX, ETX or the check byte; index is
                    // reset at each STX.
                    byte[] buffer = new byte[300];
                    int index = 0;

                    SetWriteTimeout(MIN_WRITE_TIMEOUT);
                    // The first wait, for ENQ, uses the caller's CommandTimeout, which
                    // HandleMessage may have raised. After the first ENQ-stage read, the shorter
                    // ACK_NAK_TIMEOUT applies.
                    SetReadTimeout(CommandTimeout);

                    // [FSCOM-4] 2018-07-04 Введение таймера Т1
                    Stopwatch t1_timer = new Stopwatch();

                    while (cycle)
                    {
                        switch (state)
                        {
                            case ReadState.ReadEnq:
                                int enq = ReadByte();
                                switch (enq)
                                {
                                    case TIMEOUT:
                                        // With IgnoreErrors set, a silent line just ends the read
                                        // with false and no NAK. HandleMessage then returns false,
                                        // which ends the exchange without any error being
                                        // recorded.
                                        if (IgnoreErrors)
                                        {
                                            state = ReadState.End;
                                        }
                                        else
                                        {
                                            // Otherwise a NAK asks the terminal to repeat its ENQ,
                                            // and the third timeout aborts the session.
                                            if ((++error_cnt) == 3)
                                                state = ReadState.AbortSession;
                                            else
                                                WriteByte(NAK);
                                        }
                                        break;
                                    case EOT:
                                        state = ReadState.End;
                                        break;
                                    case ENQ:
                                        state = ReadState.WriteAck;
                                        break;
                                    // Any byte other than ENQ or EOT counts as an error in the
                                    // same way as a timeout.
                                    default:
                                        if ((++error_cnt) == 3)
                                            state = ReadState.AbortSession;
                                        else
                                            WriteByte(NAK);
                                        break;
                                }
                                // Set after every ENQ-stage read, so only the first wait uses
                                // CommandTimeout.
                                SetReadTimeout(ACK_NAK_TIMEOUT);
                                break;

                            case ReadState.WriteAck:
                                WriteByte(ACK);
                                // T1 starts when ENQ is acknowledged and restarts at every NAK
                                // retry.
                                t1_timer.Restart();
                                state = ReadState.ReadDle;
                                break;

                            case ReadState.ReadDle:
                                // Checked before reading, so reaching three attempts ends the
                                // session with EOT here.
                                if (msg_cnt == 3)
                                    state = ReadState.AbortSession;
                                else
                                {
                                    SetReadTimeout(T1_TIMEOUT);

                                    int dle = ReadByte();
                                    switch (dle)
                                    {
                                        case TIMEOUT:
                                            // Once a frame has been accepted, silence means the
                                            // terminal has nothing more to send, and the session
                                            // ends with true. Before that, a timeout after T1 has
                                            // run out costs one attempt and sends a NAK.
                                            if (retval)
                                                state = ReadState.End;
                                            else if (t1_timer.ElapsedMilliseconds >= T1_TIMEOUT)
                                            {
                                                logger.Debug("T1 timer timeout");
                                                if ((++msg_cnt) == 3)
                                                    state = ReadState.AbortSession;
                                                else
                                                    WriteByte(NAK);
                                                t1_timer.Restart();
                                            }
                                            // если интервалы уже были получены, не останавливаемся.
                                            break;
                                        case EOT:
                                            state = ReadState.End;
                                            break;
                                        case DLE:
                                            state = ReadState.ReadStx;
                                            break;
                                        // A repeated ENQ is acknowledged again, which also
                                        // restarts T1.
                                        case ENQ:
                                            state = ReadState.WriteAck;
                                            break;
                                        default:
                                            // не обнаружили STX во время ожидания повторной передачи
                                            // ничего в этом катастрофичного нет, просто ПОСТ-процессинг что-то написал.
                                            // останавливаться мы не будем
                                            break;
                                    }
                                }
                                break;

                            case ReadState.ReadStx:
                                // Only STX or a timeout changes the state; any other byte is
                                // skipped while the reader keeps waiting for STX.
                                SetReadTimeout(ACK_NAK_TIMEOUT);
                                int stx = ReadByte();
                                switch (stx)
                                {
                                    case TIMEOUT:
                                        if (t1_timer.ElapsedMilliseconds >= T1_TIMEOUT)
                                        {
                                            logger.Debug("T1 timer timeout");
                                            if ((++msg_cnt) == 3)
                                                state = ReadState.AbortSession;
                                            else
                                            {
                                                WriteByte(NAK);
                                                state = ReadState.ReadDle;
                                            }
                                            t1_timer.Restart();
                                        }
                                        break;
                                    case STX:
                                        index = 0;
                                        state = ReadState.ReadUntilDle;
                                        break;
                                }
                                break;

                            case ReadState.ReadUntilDle:
                                // Every body byte must arrive within T2. The ETX and check-byte
                                // reads that follow keep this timeout, because ReadUntilEtx and
                                // ReadCrc do not set their own.
                                SetReadTimeout(T2_TIMEOUT);

                                int d = ReadByte();
                                switch (d)
                                {
                                    case TIMEOUT:
                                        if ((++msg_cnt) == 3)
                                            state = ReadState.AbortSession;
                                        else
                                        {
                                            WriteByte(NAK);
                                            state = ReadState.ReadDle;
                                        }
                                        break;

                                    // Any DLE ends the body here, and the byte after it is
                                    // expected to be ETX.
                                    case DLE:
                                        state = ReadState.ReadUntilEtx;
                                        break;

                                    default:
                                        buffer[index++] = (byte)d;
                                        break;
                                }
                                break;

                            case ReadState.ReadUntilEtx:
                                int e = ReadByte();
                                // A byte other than ETX or a timeout is skipped, and the next byte
                                // is read while still waiting for ETX.
                                switch (e)
                                {
                                    case TIMEOUT:
                                        if ((++msg_cnt) == 3)
                                            state = ReadState.AbortSession;
                                        else
                                        {
                                            WriteByte(NAK);
                                            state = ReadState.ReadDle;
                                        }
                                        break;
                                    case ETX:
                                        state = ReadState.ReadCrc;
                                        break;
                                }
                                break;

                            case ReadState.ReadCrc:
                                int crc = ReadByte();
                                switch (crc)
                                {
                                    case TIMEOUT:
                                        if ((++msg_cnt) == 3)
                                            state = ReadState.AbortSession;
                                        else
                                        {
                                            WriteByte(NAK);
                                            state = ReadState.ReadDle;
                                        }
                                        break;
                                    default:
                                        // The received check byte is compared with the XOR of the
                                        // stored body, which is the same span the sender's CalcLRC
                                        // covers.
                                        retval = (crc == CalcLRC(buffer, 0, index));
                                        if (retval)
                                        {
                                            msg = m_encoding.GetString(buffer, 0, index);
                                            WriteByte(ACK);

                                            // Goes back to ReadDle to accept a further frame; the
                                            // session then ends on EOT or on silence.
                                            state = ReadState.ReadDle;

                                            msg_cnt++; // ожидаем следющее сообщение с терминала.
                                        }
                                        else if ((++msg_cnt) == 3)
                                            state = ReadState.AbortSession;
                                        else
                                        {
                                            WriteByte(NAK);
                                            state = ReadState.ReadDle;
                                        }
                                        break;
                                }
                                break;

                            // Forces false even when a frame was accepted earlier, and sends EOT
                            // so the terminal ends the session.
                            case ReadState.AbortSession:
                                retval = false;
                                WriteByte(EOT);
                                state = ReadState.End;
                                break;

                            case ReadState.End:
                                cycle = false;
                                break;
                        }
                    }
                }
                catch (IOException ioex)
                {
                    // A port error ends the read and returns retval as it stood, so a frame that
                    // was already accepted is still reported.
                    logger.Debug("State: {0}.", state);
                    logger.Error(ioex);
                }

                return retval;
            }
        }


        /// <summary>
        /// ESC separates the variable fields that follow the fixed part of a "60" reply.
        /// </summary>
        private const char DATA_DELIMITER = '\u001B';

        /// <summary>
        /// Connection settings passed to PosJob.Factory for every command. m_bSlipOnKass decides
        /// whether reading continues after a "22" or "60" reply.
        /// </summary>
        private string m_connectType;
        private string m_ipAddress;
        private Int32 m_ipPort;
        private string m_comPort;
        private bool m_bSlipOnKass;

        /// <summary>
        /// Id written into every outgoing header and overwritten from every reply header. A value
        /// of 0 makes SendCommand send a login before any other command.
        /// </summary>
        private uint m_tid;

        private IPosStatusForm m_form;

        /// <summary>
        /// Receipt text gathered from consecutive "32" lines, until a CR-only line or the final
        /// line moves it into the result.
        /// </summary>
        private string m_printlinebuffer = string.Empty;

        /// <summary>
        /// Message set for a "54" reply. CanReverse compares against it to tell "not found" apart
        /// from other failures.
        /// </summary>
        private const string TRANSACTION_NOT_FOUND = "Транзакция не найдена";

        public CPOSUCS(bool slipOnKass, string connectType, string ipAddress, string ipPort, string comPort, IPosStatusForm form)
        {
            m_connectType = connectType;
            m_bSlipOnKass = slipOnKass;
            m_ipAddress = ipAddress;
            // A port string that is not a valid integer falls back to 4001.
            if (!Int32.TryParse(ipPort, out m_ipPort))
                m_ipPort = 4001;
            m_comPort = comPort;

            m_tid = 0;

            // A form object is always present, so the rest of the class calls m_form without null
            // checks.
            if (form == null)
                m_form = new PosStatusNull();
            else
                m_form = form;
        }

        #region CPOS
        /// <summary>
        /// Disposing only hides the status form; SendCommand disposes each transport per command.
        /// </summary>
        protected override void FreeManagedResources()
        {
            m_form.Hide();
        }

        /// <summary>
        /// Sends the login command directly. Because its code is "30", SendCommand does not add
        /// another login in front of it. The "31" reply sets result and message, and sets
        /// needincass when the terminal reports status 1.
        /// </summary>
        public override ConnectedResult IsConnected()
        {
            ConnectedResult connectedResult = new ConnectedResult(GetAcquirer());
            logger.Info("Login()");
            SendCommand("30", "1", 10000, connectedResult);
            return connectedResult;
        }

        #endregion

        #region Вспомогательные функции
        /// <summary>
        /// Builds the header followed by the data: the command, m_tid as ten digits, the data
        /// length as two uppercase hex digits, then the data. Example: command "30", m_tid 0 and
        /// data "1" give "300000000000011".
        /// </summary>
        private string FormatCommand(string command, string data)
        {
            return string.Format("{0}{1:D010}{2:X2}{3}", command, m_tid, data.Length, data);
        }

        /// <summary>
        /// Runs one command on a fresh connection and leaves the outcome in result. Any exception
        /// is caught and becomes result false with the exception's message, so the method itself
        /// does not throw.
        /// </summary>
        private void SendCommand(string command, string data, int timeout, BaseResult result)
        {
            try
            {
                using (PosJob pj = PosJob.Factory(m_connectType, m_ipAddress, m_ipPort, m_comPort))
                {
                    m_form.SetStatusText("Подключение...");
                    pj.Open();

                    // With no id yet, a login is sent first on the same connection. Its replies go
                    // into a throwaway result object, so of that exchange only m_tid carries over.
                    if (command != "30" && m_tid == 0)
                    {
                        string loginCommand = FormatCommand("30", "1");
                        pj.CommandTimeout = 10000;
                        if (pj.WriteMessage(loginCommand))
                        {
                            logger.Info("Sended: {0}", loginCommand);
                            // Messages are read until the handler says the exchange is finished or
                            // a read fails. The login's own result is not the command's.
                            while (HandleMessage(pj, new BaseResult(GetAcquirer())))
                            { }
                        }
                        else
                        {
                            result.result = false;
                            result.message = "Нет ответа от устройства";
                        }
                        // If the login produced no id, the method returns here: the command is not
                        // sent, and the error display at the end is skipped.
                        if (m_tid == 0)
                            return;
                    }

                    // The command's own timeout covers the first reply; HandleMessage can raise it
                    // for later replies.
                    string sentCommand = FormatCommand(command, data);
                    pj.CommandTimeout = timeout;
                    if (pj.WriteMessage(sentCommand))
                    {
                        logger.Info("Sended: {0}", sentCommand);
                        m_form.SetStatusText("Ожидание ответа...");

                        while (HandleMessage(pj, result))
                        { }
                    }
                    else
                    {
                        result.result = false;
                        result.message = "Нет ответа от устройства";
                    }

                    pj.Close();
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                result.result = false;
                result.message = ex.Message;
            }

            // Any failure, whether reported by the terminal or caused by an exception, is shown on
            // the form and then blocks the caller for three seconds.
            if (!result.result)
            {
                m_form.SetErrorText(result.message);
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Reads one reply, updates m_tid and the result, and returns true when another reply is
        /// expected. Returns false when the read fails or when the reply code ends the exchange.
        /// Codes not listed below return true, so the caller keeps reading.
        /// </summary>
        private bool HandleMessage(PosJob pj, BaseResult baseResult)
        {
            bool cycle = true;

            string message;
            if (!pj.ReadMessage(out message))
            {
                logger.Error("ReadMessage error");
                return false;
            }
           
            logger.Info("Received: {0}", message);

            // The header fields sit at fixed offsets. For example, a tid of "0000001234" gives
            // m_tid 1234 and a result tid of "1234".
            string command = message.Substring(0, 2);
            string tid = message.Substring(2, 10);
            string hexlen = message.Substring(12, 2);
            // If the tid is not numeric, TryParse leaves m_tid at 0, so the next command logs in
            // again first.
            UInt32.TryParse(tid, out m_tid);
            baseResult.tid = tid.TrimStart('0');
            byte len = byte.Parse(hexlen, NumberStyles.HexNumber);
            // Takes exactly as many data characters as the header's hex length gives.
            string data = message.Substring(PosJob.HEADER_LENGTH, len);

            switch (command)
            {
                // Successful incassation. From here on, a silent serial line ends the exchange
                // quietly, and reading continues only when slip printing is enabled, so that
                // receipt lines can be collected.
                case "22":
                    baseResult.result = true;
                    baseResult.message = "Инкассация успешна";
                    m_form.SetStatusText("Инкассация успешна");
                    pj.CommandTimeout = 10000;
                    pj.IgnoreErrors = true;
                    cycle = m_bSlipOnKass;
                    break;
                // The second data character is the status digit; digits other than 0, 1 and 2
                // leave the message unchanged. This reply always ends the exchange.
                case "31":
                    {
                        baseResult.result = true;
                        int status = int.Parse(data.Substring(1, 1));
                        switch (status)
                        {
                            case 0:
                                baseResult.message = "OK";
                                break;
                            case 1:
                                baseResult.message = "Требуется инкассация POS-терминала";
                                ConnectedResult connectRes = baseResult as ConnectedResult;
                                if (connectRes != null)
                                    connectRes.needincass = true;

                                break;
                            case 2:
                                baseResult.message = "В POS-терминале закончилась бумага";
                                break;
                        }
                        cycle = false;
                        break;
                    }
                case "32": 
                    {
                        // A first character of "1" marks the final line; the rest of the data is
                        // the line text, and a CR-only line closes the current receipt. Example:
                        // the lines "0A", "0B", "0\r", "0C", "1D" give the two receipts "A\nB\n"
                        // and "C\nD\n".
                        bool end = data.Substring(0, 1) == "1";
                        string str = data.Substring(1);
                        if (str != "\r")
                            m_printlinebuffer += data.Substring(1) + "\n";
                        cycle = !end;
                        if (str != "\r" && !end) break;
                        // Receipts are stored only when the result object is a PrintResult;
                        // otherwise the gathered text is discarded.
                        PrintResult printResult = baseResult as PrintResult;
                        if (printResult != null)
                        {
                            printResult.receipt.Add(m_printlinebuffer);
                        }
                        m_printlinebuffer = string.Empty;
                        break; 
                    }
                // Data "0" marks success; either way, reading continues.
                case "34":
                    {
                        bool result = data == "0";
                        baseResult.result = result;
                    }
                    break;
                // Both this code and "51" end the exchange without touching the result.
                case "36": cycle = false; break;
                // Codes "50", "52" and "53" raise the wait for the next reply to 30 seconds and
                // keep reading; "52" and "53" also update the status text.
                case "50":
                    pj.CommandTimeout = 30000; break;
                case "51":
                    cycle = false; break;
                case "52":
                    pj.CommandTimeout = 30000;
                    m_form.SetStatusText("Требутеся ввести ПИН");
                    break;
                case "53":
                    pj.CommandTimeout = 30000;
                    m_form.SetStatusText("Идёт обращение к эквайреру");
                    break;
                // The transaction was not found. CanReverse relies on this exact message.
                case "54":
                    cycle = false;
                    baseResult.result = false;
                    baseResult.message = TRANSACTION_NOT_FOUND;
                    break;
                // The terminal's text is shown on the form as it is.
                case "5M":
                    m_form.SetStatusText(data);
                    break;
                // The result keeps the raw error code. Only the displayed text gets a description
                // added, and only for the three codes listed.
                case "5X":
                    logger.Error(data);
                    cycle = false;
                    baseResult.result = false;
                    baseResult.message = data;
                    switch (data)
                    {
                        case "14": data = "14Срок действия карты истёк"; break;
                        case "E3": data = "E3Превышен таймаут ввода карты"; break;
                        case "E7": data = "E7Попытки ввода карты исчерпаны"; break;
                    }
                    m_form.SetErrorText(data);
                    break;
                case "60":
                    pj.CommandTimeout = 10000;
                    pj.IgnoreErrors = true;
                    cycle = m_bSlipOnKass;
                    // парсинг дашных
                    if (data.Length < 59) break; // в ответе на запрос не найдена транзакция длина ответа = 58 байт
                    // Fixed fields: type at 0, amount at 1-12, characters 13-15 skipped, date at
                    // 16-23, time at 24-29, terminal id at 30-44, a 12-character reference at
                    // 45-56 and the response code at 57-58. After that come ESC-separated fields:
                    // [0] auth code, [1] card number and [3] message.
                    string operType = data.Substring(0, 1);
                    string atran = data.Substring(1, 12);
                    string vdate = data.Substring(16, 8);
                    string authod = data.Substring(24, 6);
                    string terminalId = data.Substring(30, 15);
                    string authCode = data.Substring(45, 12);
                    string responseCode = data.Substring(57, 2);
                    string[] answer = data.Substring(59).Split(DATA_DELIMITER);
                    logger.Info("TID: {0}; RRN: {1}; Summ: {2}; AuthCode: {3}; OperType: {4}; ResponseCode: {5};",
                        tid, authCode, atran, answer.Length >= 1 ? answer[0] : "", operType, responseCode);
                    // The amount is an integer count of hundredths; for example, "000000015050"
                    // gives 150.5.
                    double summ = ulong.Parse(atran) / 100.0;
                    if (answer.Length >= 4)
                        baseResult.message = answer[3];
                    AuthResult authResult = baseResult as AuthResult;
                    if (authResult != null)
                    {
                        // Only response code "00" counts as success.
                        authResult.result = responseCode == "00";
                        authResult.responsecode = responseCode;
                        authResult.merchantid = terminalId.TrimStart('0');
                        // Date digits "12345678" become "1234-56-78", and time "123456" becomes
                        // "12:34:56". Inserting at the later position first keeps the earlier
                        // index valid.
                        authResult.datetime = vdate.Insert(6, "-").Insert(4, "-") + " " + authod.Insert(4, ":").Insert(2, ":");
                        authResult.urn = authCode;
                        authResult.rrn = authCode;
                        authResult.summ = summ;
                        if (answer.Length >= 1)
                            authResult.authcode = answer[0];
                        if (answer.Length >= 2)
                            authResult.pan = answer[1];
                    }
                    if (authResult.result)
                        m_form.SetStatusText("Операция выполнена успешно");
                    else
                        m_form.SetErrorText(baseResult.message);
                    break;
            }

            return cycle;
        }

        protected override string GetAcquirer()
        {
            return DEVICE_ID;
        }

        /// <summary>
        /// Returns a new list of the same length. Entries that match m_AddressRegexp lose the lines
        /// captured by group 1; other entries are copied as they are.
        /// </summary>
        public override List<string> RemoveAddress(List<string> receipt)
        {
            List<string> retVal = new List<string>(receipt.Count);
            for (Int32 i = 0; i < receipt.Count; i++)
            {
                string line = receipt[i];
                Match m = m_AddressRegexp.Match(line);
                if (m.Success && m.Groups.Count > 1)
                {
                    Group g = m.Groups[1];
                    line = line.Remove(g.Index, g.Length);
                }

                retVal.Add(line);
            }

            return retVal;
        }

        #endregion

        #region CPOSUCS

        #region Операции
        /// <summary>
        /// Sends command "10" with the value from RubToKop as twelve zero-padded digits; for
        /// example, 15050 becomes "000000015050". The replies fill authResult, and when exactly two
        /// receipts come back, only the first is kept.
        /// </summary>
        public override AuthResult Sale(byte pos_payment_type, double summ, UInt32 check)
        {
            AuthResult authResult = new AuthResult(GetAcquirer());
            authResult.opertype = "Sale";
            authResult.summ = summ;
            logger.Info("Sale({0})", summ);
            m_form.StartOperation("ПОКУПКА", summ);
            SendCommand("10", string.Format("{0:D012}", RubToKop(summ)), 30000, authResult);
            RaiseAuthEvent(authResult);
            if (authResult.receipt.Count == 2)
                authResult.receipt.RemoveAt(1);
            return authResult;
        }
        
        /// <summary>
        /// Works like Sale but with command "14", and keeps every receipt.
        /// </summary>
        public override AuthResult Credit(byte pos_payment_type, double summ, UInt32 check, string rrn)
        {
            AuthResult authResult = new AuthResult(GetAcquirer());
            authResult.opertype = "Credit";
            authResult.summ = summ;
            logger.Info("Credit({0})", summ);
            m_form.StartOperation("ВОЗВРАТ", summ);
            SendCommand("14", string.Format("{0:D012}", RubToKop(summ)), 30000, authResult);
            RaiseAuthEvent(authResult); 
            return authResult;
        }

        /// <summary>
        /// Command "21" with empty data and a 60-second first wait. silent skips only
        /// StartOperation; SendCommand still shows any error.
        /// </summary>
        public override PrintResult Incass(double summ, UInt32 check, bool silent)
        {
            PrintResult printResult = new PrintResult(GetAcquirer());
            logger.Info("Incass()");
            if (!silent)
                m_form.StartOperation("ИНКАССАЦИЯ", summ);
            SendCommand("21", "", 60000, printResult);
            return printResult;
        }

        /// <summary>
        /// Requests report type 2 with command "25". Success is set afterwards from whether any
        /// receipt text was gathered, overriding whatever the replies set.
        /// </summary>
        public override PrintResult GetReportShort()
        {
            PrintResult printResult = new PrintResult(GetAcquirer());
            logger.Info("GetReport({0})", 2);
            SendCommand("25", string.Format("{0}", 2), 10000, printResult);
            printResult.result = printResult.receipt.Count > 0;
            return printResult;
        }

        /// <summary>
        /// Report type 3. ReversalLast parses the first receipt of this report.
        /// </summary>
        public override PrintResult GetReportFull()
        {
            PrintResult printResult = new PrintResult(GetAcquirer());
            logger.Info("GetReport({0})", 3);
            SendCommand("25", string.Format("{0}", 3), 10000, printResult);
            printResult.result = printResult.receipt.Count > 0;
            return printResult;
        }

        /// <summary>
        /// Looks the transaction up first; if the lookup fails, the lookup's own result is returned
        /// and no event is raised. The urn is zero-padded to 12 characters.
        /// </summary>
        public override AuthResult Reversal(string pos_terminal_id, String urn, double summ)
        {
            AuthResult authResult = new AuthResult(GetAcquirer());
            authResult.opertype = "Reversal";
            authResult.summ = summ;
            m_form.StartOperation("ОТМЕНА", summ);
            m_form.Updateable(false);
            AuthResult trans = GetTransactionDetails(urn); 
            m_form.Updateable(true);
            if (trans.result)
            {
                // Amounts are compared as doubles for exact equality. When they differ, a partial
                // reversal sends the original amount and the original minus the requested amount;
                // for example, an original of 100.00 and a request of 30.00 send RubToKop(70.0) as
                // the third field.
                if (trans.summ == summ)
                {
                    logger.Info("Reversal({0}, {1})", urn, summ);
                    SendCommand("1A", string.Format("{0}{1:D012}", urn.PadLeft(12, '0'), RubToKop(summ)), 30000, authResult);
                }
                else
                {
                    logger.Info("PartialReversal({0}, {1}, {2})", urn, trans.summ, trans.summ - summ);
                    SendCommand("1A", string.Format("{0}{1:D012}{2:D012}", urn.PadLeft(12, '0'), RubToKop(trans.summ), RubToKop(trans.summ - summ)), 30000, authResult);
                }
            }
            else
            {
                m_form.SetErrorText(trans.message);
                return trans;
            }
            RaiseAuthEvent(authResult);
            return authResult;
        }

        /// <summary>
        /// With a urn given, this simply calls Reversal. With none, the urn, the amount check and
        /// the status all come from the last operation in the full report.
        /// </summary>
        public override AuthResult ReversalLast(string pos_terminal_id, string urn, double summ)
        {
            if (String.IsNullOrEmpty(urn))
            {
                AuthResult authResult = new AuthResult(GetAcquirer());
                authResult.opertype = "ReversalLast";
                authResult.summ = summ;
                PrintResult printResult = GetReportFull();
                if ((!printResult.result) || (printResult.receipt.Count < 1))
                {
                    authResult.message = "Не удалось получить полный отчёт";
                    return authResult;
                }
                authResult.tid = printResult.tid;
                MatchCollection ms = m_FullReportRegex.Matches(printResult.receipt[0]);
                if (ms.Count < 1)
                {
                    authResult.message = "Нет операций в полном отчёте";
                    return authResult;
                }
                // The last match is taken as the operation to reverse.
                Match m = ms[ms.Count - 1];
                int year = int.Parse(m.Groups[4].Value);
                // Two-digit years get 2000 added; four-digit years are used as they are.
                if (year < 100)
                    year += 2000;
                DateTime date = new DateTime(year, int.Parse(m.Groups[3].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value), m.Groups[7].Success ? int.Parse(m.Groups[8].Value) : 0);

                // Rebuilds the reference from the year's last digit, the day of the year in three
                // digits, the hour in two digits and the report's operation number in six. For
                // year digit 4, day 15, hour 9 and number 123, this gives "401509000123".
                urn = string.Format("{0}{1:D3}{2:D2}{3:D6}", date.Year % 10, date.DayOfYear, date.Hour, int.Parse(m.Groups[1].Value));

                string status = m.Groups[9].Value;
                // Invariant culture, so the amount parses with a dot as the decimal separator
                // whatever the machine's locale is.
                double last_summ = double.Parse(m.Groups[10].Value, NumberFormatInfo.InvariantInfo);
                // A requested amount of 0 means the last operation's amount is used; a nonzero
                // amount must match it exactly.
                if (summ == 0)
                    summ = last_summ;
                else if (last_summ != summ)
                {
                    authResult.message = "Сумма не совпадает с суммой операции";
                    return authResult;
                }

                // Status "00" is treated as already reversed and "01" as successful; any other
                // value stops here.
                if (status == "00")
                {
                    authResult.message = "Операция по карте уже отменена";
                    return authResult;
                }
                else if (status != "01")
                {
                    authResult.message = "Последняя операция по карте не была успешной";
                    return authResult;
                }
            }

            return Reversal(pos_terminal_id, urn, summ);
        }

        /// <summary>
        /// Uses the check number as the urn for a "20" lookup; the receipt lines in the reply
        /// become the copy.
        /// </summary>
        public override PrintResult PrintCheckCopy(UInt32 check)
        {
            return GetTransactionDetails(check.ToString());
        }

        #endregion
        #region CanReverse
        /// <summary>
        /// result is true whenever the lookup either succeeded or returned "not found"; canreverse
        /// is true only when the transaction was found. needcard is always false.
        /// </summary>
        public override CanReverseResult CanReverse(string pos_terminal_id, string urn, double summ)
        {
            CanReverseResult canReverseResult = new CanReverseResult(GetAcquirer());
            AuthResult transResult = GetTransactionDetails(urn);
            canReverseResult.result = transResult.result || (transResult.message == TRANSACTION_NOT_FOUND);
            canReverseResult.canreverse = transResult.result;
            canReverseResult.needcard = false;
            return canReverseResult;
        }

        /// <summary>
        /// Sends command "20" with the urn zero-padded to 12 characters; for example, "123" becomes
        /// "000000000123". A "60" reply fills the AuthResult, and a "54" reply sets
        /// TRANSACTION_NOT_FOUND.
        /// </summary>
        protected AuthResult GetTransactionDetails(string urn)
        {
            AuthResult authResult = new AuthResult(GetAcquirer());
            logger.Info("GetTransactionDetails({0})", urn);
            SendCommand("20", string.Format("{0}", urn.PadLeft(12, '0')), 10000, authResult);
            return authResult;
        }
        #endregion

        #region Search

        /// <summary>
        /// BackgroundWorker handler in which e.Argument is the TCP port. Serial ports are tried
        /// first, then IPv4 neighbours. The first device whose login reply succeeds is stored in
        /// e.Result; if none answers, e.Result stays unset. Cancellation is checked before each
        /// candidate.
        /// </summary>
        public static void Search_BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            worker.ReportProgress(0);
            int port = (int)e.Argument;

            // Ищем COM-порт
            foreach (string p in SerialPort.GetPortNames())
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                try
                {
                    Console.WriteLine("Try COM-port {0}", p);
                    // A throwaway instance with no form and no slip printing. Any exception for
                    // one port is swallowed so the search moves on.
                    using (CPOSUCS posUCS = new CPOSUCS(false, CONNECT_TYPE_COM, string.Empty, port.ToString(), p, null))
                    {
                        if (posUCS.IsConnected().result)
                        {
                            e.Result = new CPOSUCSSearchResult(CONNECT_TYPE_COM, string.Empty, string.Empty, p);
                            return;
                        }
                    }
                }
                catch { }
            }

            // Candidates vary only the last octet of each active interface's IPv4 address; the
            // loopback address is skipped, and the upper three octets are taken from the interface
            // address.
            List<IPAddress> addrList = new List<IPAddress>(256);
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation u in n.GetIPProperties().UnicastAddresses)
                    {
                        if (u.Address.AddressFamily == AddressFamily.InterNetwork && u.Address.ToString() != "127.0.0.1")
                        {
                            byte[] to = u.Address.GetAddressBytes();
                            byte[] from = u.Address.GetAddressBytes();
                            byte[] mask = u.IPv4Mask.GetAddressBytes();
                            // from[3] holds the network part of the last byte. Example: last octet
                            // 70 with mask byte 192 gives 64, and the loop adds 65 through 127.
                            // With mask byte 0 it adds 1 through 254, including the interface's
                            // own address.
                            from[3] = (byte)(to[3] & mask[3]);

                            for (int i = from[3] + 1; i < 255 && (i & mask[3]) == from[3]; i++)
                            {
                                to[3] = (byte)i;
                                addrList.Add(new IPAddress(to));
                            }
                        }
                    }
                }
            }

            int linecount = 0;
            using Ping ping = new Ping();
            foreach (IPAddress addr in addrList)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                try
                {
                    Console.WriteLine("Try IP {0}", addr);
                    // A 50 ms ping skips silent hosts before the slower login attempt.
                    if (ping.Send(addr, 50).Status == IPStatus.Success)
                    {
                        using (CPOSUCS posUCS = new CPOSUCS(false, CONNECT_TYPE_TCPIP, addr.ToString(), port.ToString(), string.Empty, null))
                        {
                            if (posUCS.IsConnected().result)
                            {
                                e.Result = new CPOSUCSSearchResult(CONNECT_TYPE_TCPIP, addr.ToString(), port.ToString(), string.Empty);
                                return;
                            }
                        }
                    }
                }
                catch { }
                // Progress is reported only during the address scan, as the percentage of
                // candidates tried; for example, 127 of 254 gives 50.
                worker.ReportProgress(++linecount * 100 / addrList.Count);
            }
        }
        #endregion
        #endregion
    }
}
