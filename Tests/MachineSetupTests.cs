/*
 * Checks the machine setup records. These cover device identity from two agreeing records,
 * operation ids and receipt paths, and how a receipt's state maps to a station state. The receipt
 * test writes into the real MachineSetupStorage.Root, creating missing parent folders and removing
 * them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Xunit;

namespace TordaRex.Tests
{
    // Writes under the machine-wide folders: keep every such test in this class.
    public class MachineSetupTests
    {
        private static readonly string X = new string('a', 64);

        [Fact]
        public void DeviceIdentityRequiresWellFormedAgreeingRecords()
        {
            using (var root = new TestRoot())
            {
                // Writes the JSON to a file and reads it back through MachineSetupStorage.Read,
                // which is where malformed records are refused.
                Func<string, Dictionary<string, object>> read = json => { File.WriteAllText(root["record.json"], json); return MachineSetupStorage.Read(root["record.json"]); };
                string device = "{\"format\":\"ixdalix-device/1\",\"certificateSha256\":\"" + X + "\"}";
                string ready = "{\"format\":\"ixdalix-device-ready/1\",\"certificateSha256\":\"" + X + "\"}";
                // A device record and a ready record naming the same lowercase hash yield that
                // hash.
                Assert.Equal(X, MachineSetupStorage.DeviceIdentity(read(device), read(ready)));
                Assert.Throws<SecurityException>(() => read("{\"format\":}"));
                // A top-level array is refused just like broken JSON.
                Assert.Throws<SecurityException>(() => read("[1]"));
                Assert.Throws<SecurityException>(() => MachineSetupStorage.DeviceIdentity(null, read(ready)));
                string upper = X.ToUpperInvariant();
                // These are refused: the same format twice, differing hashes, upper-case hashes,
                // and a number in place of the hash.
                foreach (var pair in new[] { (device, device), (ready, ready), (device, ready.Replace(X, new string('b', 64))),
                    (device.Replace(X, upper), ready.Replace(X, upper)), (device.Replace("\"" + X + "\"", "1"), ready.Replace("\"" + X + "\"", "1")) })
                    Assert.Throws<SecurityException>(() => MachineSetupStorage.DeviceIdentity(read(pair.Item1), read(pair.Item2)));
            }
        }

        [Fact]
        public void OperationIdsAreExactly32LowercaseHex()
        {
            // The N format gives 32 lowercase hex digits without hyphens.
            string id = Guid.NewGuid().ToString("N");
            Assert.True(MachineSetupStorage.ValidId(id));
            Assert.Equal(Path.Combine(MachineSetupStorage.Root, "receipt-" + id + ".json"), MachineSetupStorage.ReceiptPath(id));
            // Upper case, 31 characters, a trailing newline or null all fail.
            foreach (string bad in new[] { id.ToUpperInvariant(), id.Substring(1), id + "\n", null })
            {
                Assert.False(MachineSetupStorage.ValidId(bad));
                Assert.Throws<ArgumentException>(() => MachineSetupStorage.ReceiptPath(bad));
            }
        }

        [Fact]
        public void InspectProtectedFollowsTheReceiptState()
        {
            string id = Guid.NewGuid().ToString("N");
            var made = new List<string>();
            // Collects missing folders from Root upward, deepest first, so the cleanup can delete
            // them in list order while each is empty.
            for (string folder = MachineSetupStorage.Root; !Directory.Exists(folder); folder = Path.GetDirectoryName(folder)) made.Add(folder);
            Directory.CreateDirectory(MachineSetupStorage.Root);
            try
            {
                // The running receipt names this process and its start time, so it describes a
                // live process.
                using (var self = Process.GetCurrentProcess())
                    foreach (var item in new[] {
                        ("running", StationState.Running, ",\"pid\":" + self.Id + ",\"started\":\"" + self.StartTime.ToUniversalTime().Ticks + "\""),
                        ("review", StationState.ReconciliationRequired, ""), ("pending", StationState.AdministratorRequired, "") })
                    {
                        File.WriteAllText(MachineSetupStorage.ReceiptPath(id),
                            "{\"format\":\"tordarex-device-setup/1\",\"operationId\":\"" + id + "\",\"state\":\"" + item.Item1 + "\"" + item.Item3 + "}");
                        Assert.Equal(item.Item2, MachineInstallStation.InspectProtected(id).State);
                    }
            }
            finally
            {
                // Only folders this test created are deleted, and each is empty once the receipt
                // is gone.
                File.Delete(MachineSetupStorage.ReceiptPath(id));
                foreach (string folder in made) Directory.Delete(folder);
            }
        }
    }
}
