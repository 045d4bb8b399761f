using EvleLia.POS;
using Newtonsoft.Json.Linq;

namespace MilaLin.JsonRpc
{
    /// <summary>
    /// Окно состояния операции на странице: каждый вызов уходит странице запросом PosForm*.
    /// </summary>
    class PosForm : IPosStatusForm
    {
        /// <summary>
        /// Кому адресованы запросы; ServicePos ставит сюда текущего вызывающего.
        /// </summary>
        public string to;

        public void Hide()
        {
            SendRpcRequest("PosFormHide", new JArray());
        }

        public void SetErrorText(string text)
        {
            SendRpcRequest("PosFormSetErrorText", new JArray(text));
        }

        public void SetStatusText(string text)
        {
            SendRpcRequest("PosFormSetStatusText", new JArray(text));
        }

        public void StartOperation(string oper, double summ)
        {
            SendRpcRequest("PosFormStartOperation", new JArray(oper, summ));
        }

        public void Updateable(bool upd)
        {
            SendRpcRequest("PosFormUpdateable", new JArray(upd));
        }

        void SendRpcRequest(string method, JArray param)
        {
            Program.SendToStdout(new JsonRequest(method, param, null, "native", to));
        }
    }
}
