/*
 * Exposes bill acceptor control as JSON-RPC methods and relays the device's state changes back to
 * the caller as outgoing requests. BillValidatorInitialize is expected to run first: it creates
 * the shared Program.m_billValidator, subscribes BillValidatorStateChanged to it, and records the
 * requester in `to`. SendRpcRequest uses `to` as the target of every notification. Stacked bills
 * accumulate in billValidatorBills, which is loaded when the service is constructed. The getter,
 * status and clear methods read or reset that same list.
 */
using System;
using EvleLia.BillValidators;
using Newtonsoft.Json.Linq;

namespace MilaLin.JsonRpc
{
    class ServiceBillValidator : Service
    {
        /// <summary>
        /// Requester of the latest Initialize or Enable call; every state notification is addressed
        /// here.
        /// </summary>
        string to;

        /// <summary>
        /// Settings of the last successful open, or null before any open and after a failed one.
        /// </summary>
        BillValidatorSettings currentSettings;
        BillValidatorBills billValidatorBills;

        public ServiceBillValidator()
        {
            // The path is relative, so it resolves against the process working directory.
            billValidatorBills = BillValidatorBills.Load("logs/bills.json");
        }
        
        [JsonRpcMethod]
        public bool BillValidatorInitialize(BillValidatorSettings billValidatorSettings)
        {
            to = requestFrom;
            
            // A repeat call with the settings the device started with keeps the open port and
            // polling as they are and only updates the reply target.
            if (currentSettings == null || !currentSettings.Equals(billValidatorSettings))
            {
                if (Program.m_billValidator != null)
                {
                    // The old device stops polling and releases its port before a replacement is
                    // created.
                    Program.m_billValidator.StopPollingAndClosePort();
                }
                
                Program.m_billValidator = CBillValidator.CreateBillValidator(billValidatorSettings.Name, billValidatorSettings.ComPort, billValidatorSettings.ComSpeed);
                // The handler is attached to each newly created device, so events from the
                // replacement reach this service.
                Program.m_billValidator.OnStateChanged += BillValidatorStateChanged;
                
                // A failed open stores null, so a retry with identical settings reopens the device
                // instead of taking the early return.
                currentSettings = Program.m_billValidator.OpenPortAndStartPolling() ? billValidatorSettings : null;
                return currentSettings != null;
            }

            return true;
        }

        [JsonRpcMethod]
        public bool BillValidatorDisable()
        {
            Program.m_billValidator.Disable();
            
            return true;
        }

        [JsonRpcMethod]
        public bool BillValidatorEnable()
        {
            // Enable also refreshes the reply target, so later bill events go to whoever enabled
            // acceptance.
            to = requestFrom;
            
            Program.m_billValidator.Enable();
            
            return true;
        }

        [JsonRpcMethod]
        public bool BillValidatorStack()
        {
            Program.m_billValidator.Stack();
            
            return true;
        }

        [JsonRpcMethod]
        public bool BillValidatorReturn()
        {
            Program.m_billValidator.Return();
            
            return true;
        }

        [JsonRpcMethod]
        public bool BillValidatorIsReady()
        {
            // Without a created device this reports not ready; otherwise only the idling and
            // disabled states count as ready.
            if (Program.m_billValidator != null)
            {
                CBillValidator.EBillValidatorState state = Program.m_billValidator.GetState();
                
                return state == CBillValidator.EBillValidatorState.BILLVALIDATOR_STATE_IDLING ||
                       state == CBillValidator.EBillValidatorState.BILLVALIDATOR_STATE_DISABLED;
            }

            return false;
        }
        
        [JsonRpcMethod]
        public BillValidatorBills BillValidatorGetBills()
        {
            return billValidatorBills; 
        }
        
        [JsonRpcMethod]
        public void BillValidatorClear()
        {
            billValidatorBills.Clear();
        }
        
        [JsonRpcMethod]
        public JObject BillValidatorGetStatus()
        {
            // "status" is the state enum's integer value, and "load" is always 0.
            return new JObject
            {
                ["status"] = (int) Program.m_billValidator.GetState(),
                ["count"] = billValidatorBills.Count(),
                ["summ"] = billValidatorBills.Summ(),
                ["load"] = 0
            };
        }

        protected void SendRpcRequest(string method, JArray param)
        {
            // Notifications are written to standard output and addressed to the requester stored
            // in `to`.
            Program.SendToStdout(new JsonRequest(method, param, null, "native", to));
        }

        void BillValidatorStateChanged(object sender, CBillValidator.StateChangedEventArgs e)
        {
            // Only these four states are handled; every other state change is ignored.
            switch (e.State)
            {
                case CBillValidator.EBillValidatorState.BILLVALIDATOR_STATE_DROP_CASSETE_OUT_OF_POSITION:
                {
                    // Это когда пытались чего-то впихнуть в открытый купюроприемник. При открытом ящике купюру из эскроу вернуть не получается
                    if (BillValidatorGetBills().Count() == 0u)
                    {
                        return;
                    }
                    SendRpcRequest("BillValidatorStateDropCasseteOutOfPosition", new JArray());
                    break;
                }
                case CBillValidator.EBillValidatorState.BILLVALIDATOR_STATE_ESCROW_POSITION:
                    SendRpcRequest("BillValidatorStateEscrowPosition", new JArray(e.Bill));
                    break;
                case CBillValidator.EBillValidatorState.BILLVALIDATOR_STATE_BILL_STACKED:
                    // The list is changed under lock(this) because this handler runs on the
                    // device's event path, not on an RPC call.
                    lock(this) billValidatorBills.Add(e.Bill);
                    SendRpcRequest("BillValidatorStateBillStacked", new JArray(e.Bill));
                    break;
                case CBillValidator.EBillValidatorState.BILLVALIDATOR_STATE_CHEATED:
                    // A cheated bill is taken back out of the list without sending any
                    // notification.
                    lock(this) billValidatorBills.Remove(e.Bill);
                    break;
            }
        }
    }
}
