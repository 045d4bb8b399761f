/*
 * Holds the capabilities record that screens report and a serial-port screen that speaks a
 * line-based text protocol. SendCommand opens the port for each command, writes one line and reads
 * one reply line. It accepts the reply only when it echoes the command's byte count. IsConnected,
 * DrawQrCode and DrawImage all go through it.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace EvleLia.ClientScreens
{
    //====================================================================================
    [JsonObject]
    public class ClientScreenCapabilities
    //====================================================================================
    {
        /// <summary>
        /// Newtonsoft.Json serializes the public fields; Colors is a count, 2 for the monochrome
        /// screen and 65536 for this one.
        /// </summary>
        public int Width;
        public int Height;
        public int Colors;
    }

    //====================================================================================
    public class CClientScreenTelemetronCom : CClientScreen
    //====================================================================================
    {
        public const string NAME = "Telemetron (COM)";

        //----------------------------------------------------------------------------
        public CClientScreenTelemetronCom(string portName, int portSpeed)
        {
            m_port = new SerialPort(portName, portSpeed);
            m_port.Encoding = System.Text.Encoding.UTF8;
            // Lines end in a single \n for both WriteLine and ReadLine.
            m_port.NewLine = "\n";
        }

        //----------------------------------------------------------------------------
        protected override void FreeManagedResources()
        {
            m_port.Dispose();
        }

        //----------------------------------------------------------------------------
        public override ClientScreenCapabilities GetCapabilities()
        {
            return new ClientScreenCapabilities() { Width = 320, Height = 240, Colors = 65536 };
        }

        //----------------------------------------------------------------------------
        public override bool IsConnected()
        {
            string reply;
            return SendCommand("img=", out reply);
        }

        //----------------------------------------------------------------------------
        public static bool IdentifyClientScreen()
        //----------------------------------------------------------------------------
        {
            // Reports false without probing the port.
            return false;
        }

        //----------------------------------------------------------------------------
        protected bool SendCommand(string command, out string response)
        //----------------------------------------------------------------------------
        {
            bool ok = false;
            response = String.Empty;
            try
            {
                // The port is opened and closed around every command, so nothing stays open
                // between calls; stale input is discarded so ReadLine sees only this reply.
                m_port.Open();
                m_port.DiscardInBuffer();

                int byteCount = m_port.Encoding.GetByteCount(command);           // количество байт строки в кодировке порта
                // For "img=" (4 bytes) at 9600 baud: 14300 * 4 / 9600 = 5 in integer math, so the
                // 200 ms floor applies and reads wait 700 ms; 1000 bytes would give 1489 ms for
                // writing and 1989 ms for reading.
                m_port.WriteTimeout = Math.Max(14300 * byteCount / m_port.BaudRate, 200);   // таймаут записи = время передачи + 20%, min 200
                m_port.ReadTimeout = m_port.WriteTimeout + 500;                             // таймаут чтения = таймаут записи + 500

                // отправить команду
                m_port.WriteLine(command);
                response = m_port.ReadLine();

                // проверить ответ
                Match m = m_ResponseRegexp.Match(response);
                // A reply such as "rb1[4]=..." to "img=" is accepted because 4 matches the
                // command's byte count; the newline added by WriteLine is not counted.
                if (m.Success  && m.Groups.Count > 1)
                {
                    int responseBytes = int.Parse(m.Groups[1].Value);
                    ok = (responseBytes == byteCount);
                }
            }
            catch { }
            // Any failure, including a timeout, a failed open or an unexpected reply, leaves ok
            // false, and the port is closed on every path.
            if (m_port.IsOpen) m_port.Close();
            return ok;
        }

        //----------------------------------------------------------------------------
        public override bool DrawQrCode(string data, Bitmap logo, int iconSizePercent, int iconBorderPercent)
        //----------------------------------------------------------------------------
        {
            string reply;
            // The logo and size arguments are not used; only the text is sent.
            return SendCommand("qr="+data, out reply);
        }

        //----------------------------------------------------------------------------
        public override bool DrawImage(Bitmap bmpIn)
        //----------------------------------------------------------------------------
        {
            string reply;
            SendCommand("img=", out reply);                 // выполняется сбой из-за слишком длинной строки - отправляем что попало
            // The result is false whatever the reply was.
            return false;
        }

        private SerialPort m_port;
        /// <summary>
        /// One regex shared by all instances: a reply must begin with "rb", one digit, a bracketed
        /// decimal count and then "=".
        /// </summary>
        protected static Regex m_ResponseRegexp = new Regex(@"^rb\d\[(\d+)\]=");
    }
}
