using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MilaLin.JsonRpc {
    /// <summary>
    /// The stacked bills in order. The file is written at each change, so the bills outlive the
    /// program. In the file and as BillValidatorGetBills' result it is {"bills": [...]}.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BillValidatorBills {
        string path;

        [JsonProperty("bills")]
        public List<UInt32> Bills { get; private set; } = new List<UInt32>();

        /// <summary>
        /// A missing file gives an empty collection; its folder is made at the first save.
        /// </summary>
        public static BillValidatorBills Load(string path) {
            BillValidatorBills bills = File.Exists(path)
                ? JsonConvert.DeserializeObject<BillValidatorBills>(File.ReadAllText(path))
                : new BillValidatorBills();
            bills.path = path;
            return bills;
        }

        public void Add(UInt32 bill) {
            Bills.Add(bill);
            Save();
        }

        /// <summary>
        /// Removes one bill of that value, the last one stacked.
        /// </summary>
        public void Remove(UInt32 bill) {
            int index = Bills.LastIndexOf(bill);
            if (index >= 0) {
                Bills.RemoveAt(index);
                Save();
            }
        }

        public void Clear() {
            Bills.Clear();
            Save();
        }

        public UInt32 Count() {
            return (UInt32)Bills.Count;
        }

        public UInt32 Summ() {
            return (UInt32)Bills.Sum(bill => (long)bill);
        }

        void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }
    }
}
