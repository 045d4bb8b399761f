/*
 * Holds two small POS helper types: a record of how a found terminal can be reached and a status
 * form whose methods do nothing.
 */
using System;

namespace EvleLia.POS
{
    //====================================================================================
    class CPOSUCSSearchResult
    //====================================================================================
    {
        public String ConnectType;
        public String IpAddress;
        public String IpPort;
        public String ComPort;

        /// <summary>
        /// Stores the four strings as given, without checking or parsing them.
        /// </summary>
        public CPOSUCSSearchResult(string connectType, string ipAddress, string ipPort, string comPort)
        {
            ConnectType = connectType;
            IpAddress = ipAddress;
            IpPort = ipPort;
            ComPort = comPort;
        }
    }

    //====================================================================================
    public class PosStatusNull : IPosStatusForm
    //====================================================================================
    {
        /// <summary>
        /// Each method returns at once, which lets code that needs an IPosStatusForm run with no
        /// visible form.
        /// </summary>
        public void Hide() { return; }
        public void SetErrorText(string text) { return; }
        public void SetStatusText(string text) { return; }
        public void StartOperation(string oper, double summ) { return; }
        public void Updateable(bool upd) { return; }
    }
}
