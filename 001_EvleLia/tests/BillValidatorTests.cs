using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EvleLia.BillValidators;
using MilaLin.JsonRpc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilaLin.Tests
{
    public class BillValidatorTests
    {
        static readonly string BillsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "bills.json");
        const int IDLING = (int)CBillValidator.EBillValidatorState.BILLVALIDATOR_STATE_IDLING;

        /// <summary>The stand-in on its pty, with a customer who puts in these bills.</summary>
        static Process StartStandIn(string protocol, string pty, params string[] bills)
        {
            var info = new ProcessStartInfo("python3", $"{MilaLinProcess.Root}/stubs/billvalidator/billvalidator.py {protocol} {pty} {string.Join(" ", bills)} --delay 0.5")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            File.Delete(pty);
            Process standIn = Process.Start(info);
            standIn.OutputDataReceived += (sender, e) => { };
            standIn.BeginOutputReadLine();
            for (int i = 0; i < 50 && !File.Exists(pty); i++)
                Thread.Sleep(100);
            return standIn;
        }

        static void Signal(Process process, string signal)
        {
            Process.Start("kill", $"-{signal} {process.Id}").WaitForExit();
        }

        /// <summary>Asks until the answer is what is awaited, for at most 20 s.</summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(200);
            // The condition is checked once more after the loop, so a timeout fails the test here.
            Assert.True(condition());
        }

        [Theory]
        [InlineData("CashCode", "ccnet")]
        [InlineData("ID003", "id003")]
        [InlineData("ICT002", "ict002")]
        [InlineData("Эмулятор купюроприемника", null)]
        public void BillsGoThroughTheStartedProgramAndOutliveIt(string name, string protocol)
        {
            // Deleting the program's bill store first means every case starts with no stored
            // bills.
            File.Delete(BillsFile);
            string pty = "/tmp/ttyBV-" + protocol;
            Process standIn = null;
            try
            {
                var settings = new JArray(new JObject { ["name"] = name, ["com_port"] = pty, ["com_speed"] = "9600" });
                using (var program = MilaLinProcess.WithSerialLines())
                {
                    if (protocol != null)
                    {
                        // Nothing is on the port yet: the start fails, and the same settings try again
                        File.Delete(pty);
                        Assert.False((bool)program.Call("BillValidatorInitialize", settings)["result"]);
                        standIn = StartStandIn(protocol, pty, "100", "500");
                    }
                    // The emulator's customer puts in 100 roubles each time
                    Assert.True((bool)program.Call("BillValidatorInitialize", settings)["result"]);
                    WaitFor(() => (bool)program.Call("BillValidatorIsReady")["result"]);
                    // Equal settings keep the running device, which is ready at once
                    Assert.True((bool)program.Call("BillValidatorInitialize", settings)["result"]);
                    Assert.True((bool)program.Call("BillValidatorIsReady")["result"]);

                    Assert.True((bool)program.Call("BillValidatorEnable")["result"]);
                    Assert.Equal(100, (int)program.WaitRequest("BillValidatorStateEscrowPosition")["params"][0]);
                    program.Call("BillValidatorStack");
                    // WaitRequest removes the matched request from Requests, which the later
                    // DoesNotContain check relies on.
                    JObject stacked = program.WaitRequest("BillValidatorStateBillStacked");
                    Assert.Equal(100, (int)stacked["params"][0]);
                    Assert.Equal("page", (string)stacked["to"]);

                    Assert.Equal(standIn == null ? 100 : 500, (int)program.WaitRequest("BillValidatorStateEscrowPosition")["params"][0]);
                    program.Call("BillValidatorReturn");
                    // Polls until the device is idling again after the return; count 1 and sum 100
                    // then confirm the returned bill was not added.
                    WaitFor(() => (int)program.Call("BillValidatorGetStatus")["result"]["status"] == IDLING);
                    JToken status = program.Call("BillValidatorGetStatus")["result"];
                    Assert.Equal(1, (int)status["count"]);
                    Assert.Equal(100, (int)status["summ"]);
                    Assert.Equal(new JArray(100), program.Call("BillValidatorGetBills")["result"]["bills"]);
                    // No second stacked notice may have arrived, showing that Return did not stack
                    // the escrowed bill.
                    Assert.DoesNotContain(program.Requests, r => (string)r["method"] == "BillValidatorStateBillStacked");

                    if (standIn != null)
                    {
                        // The first USR1 must lead the program to report the drop cassette out of
                        // position, and a second USR1 is sent before Disable.
                        Signal(standIn, "USR1");
                        program.WaitRequest("BillValidatorStateDropCasseteOutOfPosition");
                        Signal(standIn, "USR1");
                    }
                    Assert.True((bool)program.Call("BillValidatorDisable")["result"]);
                    Assert.Equal(0, program.Close());
                }

                using (var program = MilaLinProcess.WithSerialLines())
                {
                    // A fresh process has no validator initialized, so Disable answers with an
                    // error, while the 100 stacked earlier comes back from the bill store file.
                    Assert.NotNull(program.Call("BillValidatorDisable")["error"]);
                    Assert.Equal(new JArray(100), program.Call("BillValidatorGetBills")["result"]["bills"]);
                    program.Call("BillValidatorClear");
                    Assert.Empty(program.Call("BillValidatorGetBills")["result"]["bills"]);
                    Assert.Empty(JObject.Parse(File.ReadAllText(BillsFile))["bills"]);
                    Assert.Equal(0, program.Close());
                }
            }
            finally
            {
                if (standIn != null)
                {
                    Signal(standIn, "TERM");
                    standIn.WaitForExit(5000);
                }
            }
        }

        [Fact]
        public void ClosedPortReceivesNothingWithoutThrowing()
        {
            // A device whose port could not be opened is still polled
            using (var port = new EvleLia.CComPort("/tmp/ttyBV-none", 9600, System.IO.Ports.Parity.None))
                Assert.False(port.Receive(new byte[1], 0, 1));
        }

        [Fact]
        public void FramesCarryTheCrcThatDevicesCheck()
        {
            // CCNET's reset and ID003's status request as the devices' manuals give them
            Assert.Equal(0xB341, CBillValidatorCashCode.Crc16(new byte[] { 0x02, 0x03, 0x06, 0x30 }, 4));
            Assert.Equal(0x5627, CBillValidatorCashCode.Crc16(new byte[] { 0xFC, 0x05, 0x11 }, 3));
        }

        [Fact]
        public void BillStoreRemovesOneBillOfThatValueAndKeepsItsFile()
        {
            // A unique temporary folder with no logs subfolder yet, so Load starts from a file
            // that does not exist.
            string folder = Path.Combine(Path.GetTempPath(), "bills-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "logs", "bills.json");
            try
            {
                BillValidatorBills bills = BillValidatorBills.Load(path);
                Assert.Equal(0u, bills.Count());
                bills.Add(100);
                bills.Add(500);
                bills.Add(100);
                // Only one of the two 100s is removed, and removing 50, never added, changes
                // nothing. Reloading from the file gives 100 and 500, count 2 and sum 600.
                bills.Remove(100);
                bills.Remove(50);

                BillValidatorBills loaded = BillValidatorBills.Load(path);
                Assert.Equal(new List<UInt32> { 100, 500 }, loaded.Bills);
                Assert.Equal(2u, loaded.Count());
                Assert.Equal(600u, loaded.Summ());
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
