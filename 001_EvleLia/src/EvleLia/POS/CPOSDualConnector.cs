/*
 * Drives a payment terminal over a serial port. Each public operation builds an SAPacket, and
 * SendCommand opens a fresh PosJobCom, drains stale bytes, writes the request and then loops in
 * HandleMessage until a reply arrives that answers the operation. Frames are STX, a two-byte
 * little-endian body length, a body of key/length/value fields in code page 1251, and a CRC16 sent
 * high byte first. Each frame written must be acknowledged with ACK, and each frame read is
 * answered with ACK or NAK. While an operation runs, the terminal can ask the program to open a
 * TCP connection to a host and relay bytes through it, so the PosJob that owns the serial port
 * also owns that socket for the length of one command.
 */
namespace EvleLia.POS
{
    using NLog;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Threading;


    /// <summary>
    /// Dual connect POS-device - POS API IM30 and POS API IM31
    /// </summary>
    public abstract class CPOSDualConnector : CPOS
    {

        /// <summary>
        /// Pont of contact for showing operation
        /// </summary>
        private IPosStatusForm m_form;
        /// <summary>
        /// Serial port name given to the constructor; SendCommand passes it to PosJob.Factory, so
        /// every command reopens this port.
        /// </summary>
        private string m_comPort;

		private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Operation codes go in key 0x19 (OperationCode); HandleMessage also switches on the code
        /// of each incoming packet, so these values name both requests and the replies that end
        /// them.
        /// </summary>
        private const byte COMMAND_SALE = 1;
      
        private const byte COMMAND_REVERSAL = 4;
        
        private const byte COMMAND_21 = 21;
        
        private const byte COMMAND_TESTCONNECTION = 26;

        private const byte COMMAND_CREDIT = 29;

        private const byte COMMAND_REVERSALLAST = 53;
      
        private const byte COMMAND_INCASS = 59;

        /// <summary>
        /// Requests with this code carry a sub-command in CommandMode2 (key 0x41), and the five
        /// constants below are those sub-commands. COMMAND_EXTENDED_FULLREPORT shares the value 21
        /// with COMMAND_21 without clashing, because they are compared in different switches.
        /// </summary>
        private const byte COMMAND_EXTENDED = 63;
          private const byte COMMAND_EXTENDED_SOCKET = 16;
          private const byte COMMAND_EXTENDED_IO = 17;
          private const byte COMMAND_EXTENDED_SHORTREPORT = 20;
          private const byte COMMAND_EXTENDED_FULLREPORT = 21;
          private const byte COMMAND_EXTENDED_SLIPCOPY = 22;
        /// <summary>
        /// Matches receipt records of the form first^second^third~; Singleline lets the lazy groups
        /// span line breaks, so each match ends at the first ~ after two ^ separators.
        /// </summary>
        private static Regex ReceiptDataRegexp = new Regex(@"(.*?)\^(.*?)\^(.*?)\~", RegexOptions.Singleline);
        
        /// <summary>
        /// Sent in ModelNo (key 0x59) with the incass, sale and report requests.
        /// </summary>
        private const string SOFTWARE_VERSION = "CON:SW:DC;1.3.8.3;SA:;2;";

        /// <summary>
        /// The only connect type that PosJob.Factory turns into a job.
        /// </summary>
        public const string CONNECT_TYPE_COM = "COM";

        /// <summary>
        /// Request or reply body held as a map from one-byte field keys to text values; numeric
        /// fields are stored as decimal strings and parsed on read.
        /// </summary>
        private class SAPacket
        {
            protected Dictionary<byte, string> data;
            public SAPacket()
            {
                data = new Dictionary<byte, string>(5);
            }

            public SAPacket(Dictionary<byte, string> initialData)
            {
                data = initialData;
            }

            /// <summary>
            /// Getters that index data directly throw KeyNotFoundException when the field is
            /// absent. Those using TryGetValue return null instead, or string.Empty for TerminalID,
            /// MerchantID and ReceiptData.
            /// </summary>
            public string Amount
            {
                get { return data[0x00]; }
                set { data[0x00] = value; }
            }
            public string CurrencyCode
            {
                get { return data[0x04]; }
                set { data[0x04] = value; }
            }

            public string DateTimeHost
            {
                get { return data[0x06]; }
                set { data[0x06] = value; }
            }
            public string PAN
            {
                get {
                    string ret;
                    if (!data.TryGetValue(0x0A, out ret)) return null;
                    return ret;
                }
                set { data[0x0A] = value; }
            }
            public string AuthorizationCode
            {
                get {
                    string ret;
                    if (!data.TryGetValue(0x0D, out ret)) return null;
                    return ret;
                }
                set { data[0x0D] = value; }
            }
            public string ReferenceNumber
            {
                get {
                    string ret;
                    if (!data.TryGetValue(0x0E, out ret)) return null;
                    return ret;
                }
                set { data[0x0E] = value; }
            }
            public string ResponseCodeHost
            {
                get {
                    string ret;
                    if (!data.TryGetValue(0x0F, out ret)) return null;
                    return ret;
                }
                set { data[0x0F] = value; }
            }
            public string TextResponse
            {
                get {
                    string ret;
                    if (!data.TryGetValue(0x13, out ret)) return null;
                    return ret;
                }
                set { data[0x13] = value; }
            }
            public string TerminalDateTime
            {
                get { return data[0x15]; }
                set { data[0x15] = value; }
            }
            /// <summary>
            /// A non-numeric or absent value throws on read; setting stores value.ToString(), so 5
            /// becomes "5".
            /// </summary>
            public uint TrxID
            {
                get { return uint.Parse(data[0x17]); }
                set { data[0x17] = value.ToString(); }
            }
            public byte OperationCode
            {
                get { return byte.Parse(data[0x19]); }
                set { data[0x19] = value.ToString(); }
            }
            public uint TerminalTrxID
            {
                get { return uint.Parse(data[0x1A]); }
                set { data[0x1A] = value.ToString(); }
            }
            public string TerminalID
            {
                get { 
                    string ret;
                    if (!data.TryGetValue(0x1B, out ret)) return string.Empty;
                    return ret;
                }
                set { data[0x1B] = value ; }
            }
            public string MerchantID
            {
                get { 
                    string ret;
                    if (!data.TryGetValue(0x1C, out ret)) return string.Empty;
                    return ret;
                }
                set { data[0x1C] = value; }
            }
            /// <summary>
            /// FillPrintResult reads this as success when it equals 1. There is no fallback, so a
            /// reply without key 0x27 throws, and SendCommand's catch turns that into a failed
            /// result carrying the exception message.
            /// </summary>
            public uint Status
            {
                get { return uint.Parse(data[0x27]); }
                set { data[0x27] = value.ToString(); }
            }
            public uint CommandMode
            {
                get { return uint.Parse(data[0x40]); }
                set { data[0x40] = value.ToString(); }
            }
            public uint CommandMode2
            {
                get { return uint.Parse(data[0x41]); }
                set { data[0x41] = value.ToString(); }
            }
            
            public uint CommandResult
            {
                get { return uint.Parse(data[0x43]); }
                set { data[0x43] = value.ToString(); }
            }
            public string Exponent
            {
                get { return data[0x45]; }
                set { data[0x45] = value; }
            }
            public string FileData
            {
                get { return data[0x46]; }
                set { data[0x46] = value; }
            }
            public string ModelNo
            {
                get { return data[0x59]; }
                set { data[0x59] = value; }
            }
            public string ReceiptData
            {
                get {
                    string ret;
                    if (!data.TryGetValue(0x5A, out ret)) return string.Empty;
                    return ret;
                }
                set { data[0x5A] = value; }
            }
           
            /// <summary>
            /// Code page 1251, one byte per character, used both to encode values in ToBuffer and
            /// to decode them in parse.
            /// </summary>
            private static Encoding m_encoding = Encoding.GetEncoding(1251);

            /// <summary>
            /// Parses a buffer into a packet
            /// </summary>
            /// <param name="buf">A buffer to be parsed</param>
            /// <param name="offset">Offset in a buffer</param>
            /// <param name="length">Length of a body (without CRC)</param>
            /// <returns></returns>
            public static SAPacket parse(byte[] buf, int offset, int length)
            {
                Dictionary<byte, string> initialData = new Dictionary<byte, string>(5);
                int i=offset;

                // The body is a run of fields: a key byte, a two-byte little-endian length, then
                // that many bytes of text. A repeated key keeps its last value. Example: bytes 19
                // 01 00 31 give key 0x19 = "1".
                while (i < (offset + length))
                {
                    byte key = buf[i++];
                    // Low byte first: bytes 0x2C 0x01 give 0x2C + (0x01 << 8) = 300.
                    int l = buf[i] + (buf[i + 1] << 8);
                    i += 2;

                    initialData[key] = m_encoding.GetString(buf, i, l);
                    i += l;
                }

                return new SAPacket(initialData);
            }

            /// <summary>
            /// CRC16 with polynomial 0x8005, starting from 0, feeding each byte most significant
            /// bit first with no final XOR. ToBuffer uses it to sign outgoing frames and
            /// ReadMessage to check incoming ones, in both cases over STX, the two length bytes and
            /// the body.
            /// </summary>
            public static ushort CRC16Bypass(byte[] data, int length)
            {
                int d = 0;
                for (int i = 0; i < length; i++)
                {
                    byte c = data[i];

                    for (int j = 0; j < 8; j++)
                    {
                        // Each step compares the incoming bit with bit 15 of the register; when
                        // they differ, the shifted register is XORed with the polynomial. Bits
                        // that d accumulates above 15 never affect c15 and are masked off at the
                        // end.
                        int c1 = ((c >> (7 - j)) & 1);
                        int c15 = ((d >> 15) & 1);
                        d <<= 1;
                        if ((c15 ^ c1) == 1)
                        {
                            d ^= 0x8005;
                        }
                     }
                }
                return (ushort)(d & 0xFFFF);
            }

            /// <summary>
            /// Builds a whole frame; the header is written after the body because the length is
            /// only known once the body is in the stream.
            /// </summary>
            public byte[] ToBuffer()
            {
                var stream = new MemoryStream();

                // Seeking past the end of an empty MemoryStream reserves room for STX and the two
                // length bytes; the first write fills the gap with zeros, and the header
                // overwrites them later.
                stream.Seek(3, SeekOrigin.Begin);

                foreach (var item in data)
                {
                    stream.WriteByte(item.Key);

                    byte[] st = m_encoding.GetBytes(item.Value);
                    // Value length as two bytes, low first, so a 300-byte value is prefixed with
                    // 0x2C, 0x01.
                    byte[] l = { (byte)(st.Length & 0xFF), (byte)((st.Length >> 8) & 0xFF) };
                    stream.Write(l, 0, l.Length);
                    stream.Write(st, 0, st.Length);
                }

                // Body length excludes the three header bytes. A single field {0x19: "1"} is 4
                // body bytes, giving the header 02 04 00.
                long l1 = stream.Length - 3;
                stream.Seek(0, SeekOrigin.Begin);
                stream.WriteByte(0x02);
                stream.WriteByte((byte)(l1 & 0xFF));
                stream.WriteByte((byte)((l1 >> 8) & 0xFF));

                // GetBuffer can include spare capacity, so the CRC is limited to stream.Length,
                // which covers the header and body but not yet the CRC.
                ushort crc = CRC16Bypass(stream.GetBuffer(), (int)stream.Length);

                stream.Seek(0, SeekOrigin.End);
                // The CRC goes out high byte first, unlike the length fields; ReadMessage checks
                // it in the same order.
                stream.WriteByte((byte)((crc >> 8) & 0xFF));
                stream.WriteByte((byte)((crc) & 0xFF));

                return stream.ToArray();
            }

            /// <summary>
            /// Log form: keys print as two-digit decimals (0x19 prints as 25), and FileData, which
            /// carries relayed host traffic and key material, is replaced by its length.
            /// </summary>
            public override string ToString()
            {
                var sb = new StringBuilder();
                foreach (var item in data)
                {
                    sb.AppendFormat("[{0:D02}] = '{1}'\n",
                        item.Key, item.Key == 0x46 ? "*** Данные: " + item.Value.Length + " байт ***" : item.Value);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// One serial session plus, when the terminal asks for it, one TCP connection to a host.
        /// SendCommand creates one per command inside a using block, so Dispose releases both the
        /// socket and the port whether the command ends normally or throws.
        /// </summary>
        private abstract class PosJob: IDisposable
        {
            private bool disposed = false;
            /// <summary>
            /// Timeout in ms that ReadMessage applies to the first byte of each reply; SendCommand
            /// sets it from the operation's limit.
            /// </summary>
            public int CommandTimeout;
            public bool IgnoreErrors;

            public void Dispose()
            {
                if (!disposed)
                {
                    // The socket is released first, then the subclass frees its port; the disposed
                    // flag makes a second Dispose do nothing.
                    if (m_socket != null) m_socket.Dispose();

                    FreeManagedResources();
                    disposed = true;
                }
            }

            protected abstract void FreeManagedResources();
  
            public abstract void Open();
            public abstract Boolean IsOpened();
            public abstract void Close();
            public abstract void Discard();
            public abstract Boolean ReadMessage(out SAPacket packet);
            public abstract Boolean WriteMessage(SAPacket packet);

            /// <summary>
            /// Only CONNECT_TYPE_COM yields a job, built from comPort alone; any other type returns
            /// null.
            /// </summary>
            public static PosJob Factory(string connectType, string ipAddress, int ipPort, string comPort)
            {
                if (connectType == CONNECT_TYPE_COM)
                    return new PosJobCom(comPort);

                return null;
            }

            /// <summary>
            /// These exist only while the terminal relays host traffic during one command, and
            /// Dispose closes the socket.
            /// </summary>
            private Socket m_socket;
            private RSACryptoServiceProvider m_rsa;

            /// <summary>
            /// Opens a blocking IPv4 TCP connection with 10 s send and receive timeouts. Failures
            /// are logged and returned as false rather than thrown, so HandleMessage can still
            /// answer the terminal with a failure code.
            /// </summary>
            public bool OpenSocket(RSACryptoServiceProvider rsa, string host, int port)
            {
                try
                {
                    m_rsa = rsa;
                    m_socket = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    m_socket.Blocking = true;
                    m_socket.SendTimeout = 10000;
                    m_socket.ReceiveTimeout = 10000;
                    m_socket.Connect(host, port);
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("OpenSocket error");
                    logger.Error(e);
                }
                return false;
            }

            /// <summary>
            /// Any exception on close is swallowed and reported as false; with no socket open it
            /// still reports true.
            /// </summary>
            public bool CloseSocket()
            {
                try
                {
                    if (m_socket != null)
                        m_socket.Close();
                    return true;
                }
                catch { }
                return false;
            }

            /// <summary>
            /// Text from the terminal is turned back into bytes with the outer class's code page
            /// 1251 encoding and sent in full. Send may accept fewer bytes than asked, so the loop
            /// resumes from totalSent until every byte is out.
            /// </summary>
            public bool WriteToSocket(string data)
            {
                try
                {
                    var buffer = m_encoding.GetBytes(data);
                    int totalSent = 0;
                     do
                     {
                         totalSent += m_socket.Send(buffer, totalSent, buffer.Length - totalSent, SocketFlags.None);
	                 } while (totalSent < buffer.Length);
                     
                    return true;

                }
                catch (Exception e)
                {
                    logger.Error("WriteToSocket error");
                    logger.Error(e);
                }
                return false;
            }

            /// <summary>
            /// Checked before ReadFromSocket, so that a read request with nothing waiting is
            /// answered with failure instead of waiting on Receive.
            /// </summary>
            public Boolean isDataAvailableInSocket()
            {
                return m_socket.Available > 0;
            }            

            /// <summary>
            /// Reads only what is already buffered, in one Receive call, and decodes it with code
            /// page 1251; data stays empty on failure.
            /// </summary>
            public bool ReadFromSocket(out string data)
            {
                data = string.Empty;
                try
                {
                    int toResv = m_socket.Available;
                    var buffer = new byte[toResv];
                    int l = m_socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);

                    data = m_encoding.GetString(buffer, 0, l);

                    return true;

                }
                catch (Exception e)
                {
                    logger.Error("ReadFromSocket error");
                    logger.Error(e);
                }
                return false;
            }
        }

        /// <summary>
        /// Serial transport at 115200 baud, 8 data bits, no parity and one stop bit, using the
        /// ASCII control codes below for framing and acknowledgement.
        /// </summary>
        private class PosJobCom : PosJob
        {
            private const int STX = 0x02;
            private const int EOT = 0x04;
            private const int ACK = 0x06;
            private const int NAK = 0x15;

            /// <summary>
            /// COM-Port connection
            /// </summary>
            protected SerialPort serial;


            /// <summary>
            /// Only creates the port object; SendCommand opens it through Open.
            /// </summary>
            public PosJobCom(string portName)
            {
                serial = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);

            }
            protected override void FreeManagedResources()
            {
                serial.Dispose();
            }
            public override void Open()
            {
                serial.Open();
            }

            public override Boolean IsOpened()
            {
                return serial.IsOpen;
            }

            /// <summary>
            /// Ends the session by sending ACK, then ACK and EOT, with 200 ms pauses and a 50 ms
            /// write timeout. Errors are swallowed, so closing never fails a command.
            /// </summary>
            public override void Close()
            {
                try
                {
                    serial.WriteTimeout = 50;

                    Thread.Sleep(200);
                    serial.Write(new byte[] { 0x06 }, 0, 1);
                    Thread.Sleep(200);
                    serial.Write(new byte[] { 0x06, 0x04 }, 0, 2);
                    serial.Close();
                }
                catch { }
            }

            /// <summary>
            /// Drains stale bytes before a request is sent. Each read waits at most 20 ms, and the
            /// loop ends either on the TimeoutException caught below or on -1. Zero bytes are read
            /// but not logged.
            /// </summary>
            public override void Discard()
            {
                serial.ReadTimeout = 20;
                try
                {
                    int b;
                    do
                    {
                        b = serial.ReadByte();
                        if (b > 0) logger.Warn("Прочитан из буфера байт 0x{0:X02}", (byte)b);
                    } while (b != -1);
                }
                catch { }
            }

            /// <summary>
            /// Sends a frame and waits up to 10 s for a single reply byte; anything but ACK, a
            /// timeout or a write error returns false.
            /// </summary>
            public override Boolean WriteMessage(SAPacket packet)
            {
                try
                {
                    logger.Info("Send:\n{0}", packet.ToString());

                    byte[] buffer = packet.ToBuffer();
                    // The write timeout scales with frame size and has a floor of 200 ms: a
                    // 1000-byte frame gives 14300*1000/115200 = 124, so 200 ms is used.
                    serial.WriteTimeout = Math.Max(14300 * buffer.Length / serial.BaudRate, 200);
                    serial.Write(buffer, 0, buffer.Length);
                    serial.ReadTimeout = 10000;
                    bool hasAck = (serial.ReadByte() == ACK);
                    if (!hasAck) logger.Error("DONT RECEIVE ACK");
                    return hasAck;
                }
                catch (Exception e)
                {
                    logger.Error("Error while writing message");
                    logger.Error(e);
                }
                return false;
            }

            /// <summary>
            /// Reads one frame and answers it: ACK after a good CRC and parse, NAK after a bad CRC
            /// or a parse error. On any failure the packet stays an empty SAPacket.
            /// </summary>
            public override Boolean ReadMessage(out SAPacket packet)
            {
                packet = new SAPacket();
                try
                {
                    // The first byte may take as long as the whole operation, so it uses
                    // CommandTimeout. Once something has arrived, bytes before STX are skipped
                    // with only 50 ms allowed for each.
                    serial.ReadTimeout = CommandTimeout;
                    int stx;
                    do
                    {
                        stx = serial.ReadByte();
                        if (stx < 0)
                        {
                            logger.Error("READ STX ERROR");
                            return false;
                        }
                        serial.ReadTimeout = 50;
                    } while (stx != STX);

                    int l_lo = serial.ReadByte();
                    int l_hi = serial.ReadByte();

                    // ReadByte returns -1 only at end of stream; a timeout throws instead and
                    // lands in the outer catch.
                    if (l_lo < 0 || l_hi < 0)
                    {
                        logger.Error("LENGTH ERROR");
                        return false;
                    }

                    int datalength = l_lo + (l_hi << 8);

                    // The header is copied back in front of the body so the CRC is computed over
                    // the same bytes the sender used.
                    byte[] buf = new byte[3 + datalength + 2];
                    buf[0] = STX;
                    buf[1] = (byte)l_lo;
                    buf[2] = (byte)l_hi;

                    int readyCount = 0;
                    // Remaining bytes are the body plus the two CRC bytes.
                    int remainBytesCount = datalength + 2;

                    do
                    {
                        // Read may return fewer bytes than asked, so the loop continues and
                        // recomputes the timeout from the bytes left; 102 bytes gives
                        // 14300*102/115200 = 12, raised to 200 ms.
                        serial.ReadTimeout = Math.Max(14300 * remainBytesCount / serial.BaudRate, 200);
                        readyCount += serial.Read(buf, 3 + readyCount, remainBytesCount - readyCount);
                    } while (readyCount < remainBytesCount);

                    ushort crc = SAPacket.CRC16Bypass(buf, 3 + datalength);

                    // The CRC bytes follow the body, high byte first.
                    if ((crc >> 8) == buf[3 + datalength] && (crc & 0xFF) == buf[3 + datalength + 1])
                    {
                        try
                        {
                            packet = SAPacket.parse(buf, 3, datalength);
                        }
                        catch (Exception e)
                        {
                            logger.Error("PACKET PARSING ERROR");
                            logger.Error(e);

                            serial.WriteTimeout = 50;
                            serial.Write(new byte[] { NAK }, 0, 1);
                            return false;
                        }
                        serial.WriteTimeout = 50;
                        serial.Write(new byte[] { ACK }, 0, 1);
                        return true;
                    }
                    else
                    {
                        logger.Error("CRC ERROR");
                        serial.WriteTimeout = 50;
                        serial.Write(new byte[] { NAK }, 0, 1);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Error while reading message");
                    logger.Error(e);
                }
                return false;
            }
        }


        /// <summary>
        /// A null form is replaced with PosStatusNull, so every method can call m_form without
        /// checking it.
        /// </summary>
        protected CPOSDualConnector(string comPort, IPosStatusForm form)
            : base()
        {
            m_comPort = comPort;
            if (form == null)
            {
                m_form = new PosStatusNull();
            }
            else
            {
                m_form = form;
            }
        }
        /// <summary>
        /// Hides the status form when the connector is freed.
        /// </summary>
        protected override void FreeManagedResources()
        {
            m_form.Hide();
        }

        /// <summary>
        /// Sends the incass request with a 60 s reply limit. Silent only skips StartOperation, so
        /// SendCommand can still show an error on the form.
        /// </summary>
        public override PrintResult Incass(double summ, uint check, bool silent)
        {
            var result = new PrintResult(GetAcquirer());

            logger.Info("Incass()");

            if (!silent)
            {
                m_form.StartOperation("ИНКАССАЦИЯ", summ);
            }

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_INCASS,
                ModelNo = SOFTWARE_VERSION
            };
            SendCommand(packet, 60 * 1000, result);
            return result;
        }

        /// <summary>
        /// Asks for the slip copy sub-command with CommandMode 1 and a 10 s limit. Success is
        /// judged by whether any receipt text came back, which overrides the Status-based result
        /// set by FillPrintResult.
        /// </summary>
        public override PrintResult PrintCheckCopy(uint check)
        {
            var result = new PrintResult(GetAcquirer());

            logger.Info("PrintCheckCopy({0})", check);

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_EXTENDED,
                CommandMode2 = COMMAND_EXTENDED_SLIPCOPY,
                CommandMode = 1
            };
            SendCommand(packet, 10*1000, result);
            result.result = result.receipt.Count > 0;
            return result;
        }

        /// <summary>
        /// The amount is sent as the string form of RubToKop(summ) with CURRENCY_CODE_RUB. The
        /// terminal has 240 s to finish, which includes any host exchange it relays through
        /// HandleMessage.
        /// </summary>
        public override AuthResult Sale(byte pos_payment_type, double summ, uint check)
        {
            var result = new AuthResult(GetAcquirer());
            result.opertype = "Sale";
            result.summ = summ;

            logger.Info("Sale({0})", summ);

            m_form.StartOperation("ПОКУПКА", summ);

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_SALE,
                Amount = RubToKop(summ).ToString(),
                CurrencyCode = CURRENCY_CODE_RUB,
                ModelNo = SOFTWARE_VERSION
            };
            SendCommand(packet, 240000, result);

            // RaiseAuthEvent runs after SendCommand whether the operation succeeded or failed.
            RaiseAuthEvent(result);

            // When exactly two receipts came back, only the first is returned; any other count is
            // left as is.
            if (result.receipt.Count == 2)
                result.receipt.RemoveAt(1);

            return result;
        }

        /// <summary>
        /// Connection test with a 10 s limit; HandleMessage stops on the test's reply and fills the
        /// result from its Status.
        /// </summary>
        public override ConnectedResult IsConnected()
        {
            var result = new ConnectedResult(GetAcquirer());

            logger.Info("IsConnected()");

            var packet = new SAPacket { OperationCode = COMMAND_TESTCONNECTION, };
            SendCommand(packet, 10000, result);

            return result;
        }

        /// <summary>
        /// Unlike Reversal, the request carries no reference number; only the amount and currency
        /// are sent.
        /// </summary>
        public override AuthResult ReversalLast(string pos_terminal_id, string urn, double summ)
        {
            var result = new AuthResult(GetAcquirer());
            result.opertype = "ReversalLast";
            result.summ = summ;

            logger.Info("ReversalLast({0})", summ);
            m_form.StartOperation("ОТМЕНА", summ);

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_REVERSALLAST,
                Amount = RubToKop(summ).ToString(),
                CurrencyCode = CURRENCY_CODE_RUB
            };
            SendCommand(packet, 240000, result);

            RaiseAuthEvent(result);

            return result;
        }

        /// <summary>
        /// The caller's urn goes in ReferenceNumber (key 0x0E) together with the amount.
        /// </summary>
        public override AuthResult Reversal(string pos_terminal_id, string urn, double summ)
        {
            var result = new AuthResult(GetAcquirer());
            result.opertype = "Reversal";
            result.summ = summ;

            logger.Info("Reversal({0})", summ);
            m_form.StartOperation("ОТМЕНА", summ);

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_REVERSAL,
                Amount = RubToKop(summ).ToString(),
                CurrencyCode = CURRENCY_CODE_RUB,
                ReferenceNumber = urn
            };
            SendCommand(packet, 240000, result);

            RaiseAuthEvent(result);

            return result;
        }

        /// <summary>
        /// Short report through the extended sub-command; as with the slip copy, success means at
        /// least one receipt was parsed.
        /// </summary>
        public override PrintResult GetReportShort()
        {
            var result = new PrintResult(GetAcquirer());

            logger.Info("GetReportShort()");

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_EXTENDED,
                CommandMode2 = COMMAND_EXTENDED_SHORTREPORT,
                ModelNo = SOFTWARE_VERSION
            };
            SendCommand(packet, 10*1000, result);
            result.result = result.receipt.Count > 0;
            return result;
        }

        public override PrintResult GetReportFull()
        {
            var result = new PrintResult(GetAcquirer());

            logger.Info("GetReportFull()");

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_EXTENDED,
                CommandMode2 = COMMAND_EXTENDED_FULLREPORT,
                ModelNo = SOFTWARE_VERSION
            };
            SendCommand(packet, 10*1000, result);
            result.result = result.receipt.Count > 0;
            return result;
        }


        /// <summary>
        /// Answers without contacting the device: the query itself succeeds, but reversal is
        /// reported as not possible and a card as needed.
        /// </summary>
        public override CanReverseResult CanReverse(string pos_terminal_id, string urn, double summ)
        {
            var result = new CanReverseResult(GetAcquirer());
            result.result = true;
            result.canreverse = false;
            result.needcard = true;

            return result;
        }

        /// <summary>
        /// Only the amount and currency go into the request; rrn is not placed in it.
        /// </summary>
        public override AuthResult Credit(byte pos_payment_type, double summ, uint check, string rrn)
        {
            var result = new AuthResult(GetAcquirer());
            result.opertype = "Credit";
            result.summ = summ;

            logger.Info("Credit({0})", summ);
            m_form.StartOperation("ВОЗВРАТ", summ);

            var packet = new SAPacket()
            {
                OperationCode = COMMAND_CREDIT,
                Amount = RubToKop(summ).ToString(),
                CurrencyCode = CURRENCY_CODE_RUB
            };
            SendCommand(packet, 240000, result);

            RaiseAuthEvent(result);

            return result;
        }


        /// <summary>
        /// Send a command to the device and handles all incoming packets in the process
        /// </summary>
        /// <param name="packet">The package to send to the device</param>
        /// <param name="timeout">The maximum time of the operation on the device, otherwise disconnected</param>
        /// <param name="result">Any foundings of the results of the operation to be filled inside this class</param>
        private void SendCommand(SAPacket packet, int timeout, BaseResult result)
        {
            // Runs a whole command on one freshly opened port, and HandleMessage fills the result.
            // Any exception, including a reply with a missing field, becomes result.result = false
            // with the exception's message.
            try
            {
                // Serializing once before the port is touched means a packet that cannot be
                // encoded throws here, into the catch, without opening the port; these bytes are
                // discarded and WriteMessage builds them again.
                packet.ToBuffer();

                using (PosJob pj = PosJob.Factory(CONNECT_TYPE_COM, null, 0, m_comPort))
                {
                    pj.Open();

                    // Stale bytes from an earlier exchange are drained, so the first frame read
                    // belongs to this command.
                    pj.Discard();

                    // Set after Discard; ReadMessage applies it only to the first byte of each
                    // reply.
                    pj.CommandTimeout = timeout;

                    if (pj.WriteMessage(packet))
                    {
                        // HandleMessage returns true while the terminal is still sending
                        // intermediate requests, and false on the final reply or on a read
                        // failure.
                        while (HandleMessage(pj, result))
                        {
                        }
                    }
                    else
                    {
                        result.result = false;
                        result.message = "Нет ответа от устройства";
                    }
                    // Close sends the closing ACK/EOT sequence before the using block disposes the
                    // socket and port.
                    pj.Close();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result.result = false;
                result.message = ex.Message;
            }
            // On failure the error text is shown and the calling thread sleeps 3 s before
            // returning.
            if (!result.result)
            {
                m_form.SetErrorText(result.message);
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Used for every final reply. Success is Status == 1 and the terminal id loses its leading
        /// spaces. The text message is filled only if nothing set it earlier, so a message set
        /// during the host exchange is kept.
        /// </summary>
        private void FillPrintResult(SAPacket packet, BaseResult baseResult)
        {
            baseResult.result = (packet.Status == 1);
            baseResult.tid = packet.TerminalID.TrimStart(' ');

            if (baseResult.message == null)
                baseResult.message = packet.TextResponse;
            // Falls back to the host response code only for failures with no text; a code "05"
            // gives "Ошибка 05".
            if (!baseResult.result && baseResult.message == null && packet.ResponseCodeHost != null)
                baseResult.message = "Ошибка " + packet.ResponseCodeHost;

            // Only PrintResult and its subclasses such as AuthResult hold receipts, so other
            // results skip parsing.
            PrintResult printResult = baseResult as PrintResult;
            if (printResult != null)
            {
                ParseReceiptData(packet, printResult);
            }
        }
        /// <summary>
        /// Adds the card fields for AuthResult targets. ReferenceNumber fills both rrn and urn, and
        /// absent optional fields come through as null, or as string.Empty for MerchantID.
        /// </summary>
        private void FillAuthResult(SAPacket packet, BaseResult baseResult)
        {
            FillPrintResult(packet, baseResult);

            AuthResult authResult = baseResult as AuthResult;
            if (authResult != null)
            {
                authResult.result = (packet.Status == 1);
                authResult.authcode = packet.AuthorizationCode;
                authResult.pan = packet.PAN;
                authResult.rrn = packet.ReferenceNumber;
                authResult.urn = packet.ReferenceNumber;
                authResult.responsecode = packet.ResponseCodeHost;
                authResult.merchantid = packet.MerchantID;

                try
                {
                    // Inserting from the rightmost position first keeps the earlier indexes valid:
                    // "12345678901234" becomes "1234-56-78 90:12:34".
                    authResult.datetime = packet.DateTimeHost.Insert(12, ":").Insert(10, ":").Insert(8, " ").Insert(6, "-").Insert(4, "-");
                }
                catch
                {
                    // Taken when the host time is absent or shorter than 12 characters. If the
                    // terminal time also fails, the exception leaves FillAuthResult and
                    // SendCommand's catch marks the command as failed.
                    authResult.datetime = packet.TerminalDateTime.Insert(12, ":").Insert(10, ":").Insert(8, " ").Insert(6, "-").Insert(4, "-");
                }
            }
        }

        /// <summary>
        /// Keeps only records whose first field is the literal "0xDF" and adds their third field
        /// with CRLF turned into LF, so "0xDF^1^Line\r\n~" adds "Line\n". An absent ReceiptData is
        /// an empty string and adds nothing.
        /// </summary>
        private void ParseReceiptData(SAPacket packet, PrintResult printResult)
        {
            var match = ReceiptDataRegexp.Matches(packet.ReceiptData);
            foreach (Match m in match)
            {
                if (m.Groups[1].Value == "0xDF")
                {
                    printResult.receipt.Add(m.Groups[3].Value.Replace("\r\n", "\n"));
                }
            }
        }

        /// <summary>
        /// Used by the PosJob socket helpers and for the RSA key fields; it is the same code page
        /// as SAPacket's own copy.
        /// </summary>
        private static Encoding m_encoding = Encoding.GetEncoding(1251);


        /// <summary>
        /// Handles one incoming frame and tells SendCommand whether to keep reading: false ends the
        /// exchange, true waits for the next frame.
        /// </summary>
        private Boolean HandleMessage(PosJob pj, BaseResult baseResult)
        {
            SAPacket packet;
            if (!pj.ReadMessage(out packet))
            {
                logger.Error("ReadMessage error");
                return false;
            }

            logger.Info("Received:\n{0}", packet.ToString());

            switch (packet.OperationCode)
            {
                // Replies to sale, reversal, credit and last-reversal requests fill the AuthResult
                // fields and end the exchange.
                case COMMAND_SALE:
                case COMMAND_REVERSAL:
                case COMMAND_CREDIT:
                case COMMAND_REVERSALLAST:
                    FillAuthResult(packet, baseResult);
                    return false;
                // The answer to a connection test ends the exchange, as the incass one does.
                case COMMAND_TESTCONNECTION:
                case COMMAND_INCASS:
                    FillPrintResult(packet, baseResult);
                    return false;
                // The terminal sends extended frames during an operation to relay host traffic
                // through this program, and to deliver report and slip copy results.
                case COMMAND_EXTENDED:
                    // extended command comes
                    switch (packet.CommandMode2)
                    {
                        case COMMAND_EXTENDED_SOCKET:
                            // CommandMode 0 asks to close the host connection. The reply echoes
                            // the operation and sub-command, with CommandResult 0 on success and 1
                            // otherwise.
                            if (packet.CommandMode == 0)
                            {
                                logger.Info("Close host connection");
                                bool r = pj.CloseSocket();
                                SAPacket rPacket = new SAPacket()
                                {
                                    OperationCode = packet.OperationCode,
                                    CommandMode2 = packet.CommandMode2,
                                    CommandResult = (uint)(r ? 0 : 1)
                                };
                                pj.WriteMessage(rPacket);
                            }
                            else
                            {
                                bool b = false;
                                // A new 1024-bit RSA key pair is made for each open request. Its
                                // public exponent and modulus are returned to the terminal as code
                                // page 1251 text in Exponent and FileData.
                                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
                                RSAParameters param = rsa.ExportParameters(false);

                                // FileData is split as host;port. Fewer than two parts or a
                                // non-numeric port leave b false, so the terminal gets
                                // CommandResult 1 and no message is set.
                                string[] socketdata = packet.FileData.Split(';');

                                if (socketdata.Length >= 2)
                                {
                                    string host = socketdata[0];
                                    int port;
                                    if (int.TryParse(socketdata[1], out port))
                                    {
                                        m_form.SetStatusText(string.Format("Соединение с {0}:{1}", host, port));

                                        logger.Info("Open host connection {0}:{1}", host, port);
                                        b = pj.OpenSocket(rsa, host, port);
                                        logger.Info("Open host succeeded: {0}", b);
                                        if (b)
                                        {
                                            m_form.SetStatusText("Обмен данными...");
                                        }
                                        else
                                        {
                                            baseResult.message = "Нет связи с хостом";
                                        }
                                    }
                                }

                                // The reply carries the public key whether or not the connection
                                // opened.
                                SAPacket rPacket = new SAPacket()
                                {
                                    OperationCode = packet.OperationCode,
                                    CommandMode2 = packet.CommandMode2,
                                    CommandResult = (uint)(b ? 0 : 1),
                                    Exponent = m_encoding.GetString(param.Exponent),
                                    FileData = m_encoding.GetString(param.Modulus)
                            };
                            pj.WriteMessage(rPacket);
                            }
                            // Host requests never end the exchange; the loop keeps reading until
                            // the operation's own reply arrives.
                            return true;
                        case COMMAND_EXTENDED_IO:
                            // CommandMode 0 sends FileData to the host; any other mode asks for
                            // data from the host.
                            if (packet.CommandMode == 0)
                            {
                                bool r = pj.WriteToSocket(packet.FileData);
                                SAPacket rPacket = new SAPacket()
                                {
                                    OperationCode = packet.OperationCode,
                                    CommandMode2 = packet.CommandMode2,
                                    CommandResult = (uint)(r ? 0 : 1)
                                };
                                pj.WriteMessage(rPacket);
                            }
                            else
                            {
                                // The reply starts as a failure and becomes CommandResult 0 with
                                // the data only when bytes were waiting and were read, so an idle
                                // host yields an empty failure reply rather than a blocking read.
                                SAPacket rPacket = new SAPacket()
                                {
                                    OperationCode = packet.OperationCode,
                                    CommandMode2 = packet.CommandMode2,
                                    CommandResult = 1
                                };
                                string data;
                                if (pj.isDataAvailableInSocket() && pj.ReadFromSocket(out data))
                                {
                                    rPacket.CommandResult = 0;
                                    rPacket.FileData = data;
                                }
                                pj.WriteMessage(rPacket);
                            }
                            return true;
                        // Report and slip copy replies end the exchange, as the operation replies
                        // do.
                        case COMMAND_EXTENDED_SHORTREPORT:
                        case COMMAND_EXTENDED_FULLREPORT:
                        case COMMAND_EXTENDED_SLIPCOPY:
                            FillPrintResult(packet, baseResult);
                            return false;
                    }
                    // Other extended sub-commands are skipped, and reading continues.
                    return true;
                // Frames with this code and frames with unknown codes are both skipped and reading
                // continues; only the unknown ones are logged.
                case COMMAND_21:
                    return true;
                default:
                    logger.Error("Неизвестный тип операции " + packet.OperationCode.ToString());
                    return true;
            }
        }
    }

}
