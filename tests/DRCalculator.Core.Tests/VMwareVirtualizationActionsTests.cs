/*
 * xUnit tests that run VMwareVirtualizationActions against the in-memory vCenter of the stub
 * library, whose inventory comes from TestInventory.json. The static constructor points
 * VIM_INVENTORY at that file before any Connect. The stub reads that variable only the first time
 * a server name is looked up, and it then keeps that server for the process. Expectations rest on
 * the machines, snapshots and boot times in the JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QUAMEREL.DRCalculator.Core;
using QUAMEREL.DRCalculator.Core.DTO;
using VMware.Vim;
using Xunit;

namespace QUAMEREL.DRCalculator.Core.Tests
{
    /// <summary>
    /// Each test uses a server of its own from TestInventory.json, so no two share state.
    /// </summary>
    public class VMwareVirtualizationActionsTests
    {
        static VMwareVirtualizationActionsTests()
        {
            Environment.SetEnvironmentVariable("VIM_INVENTORY", Path.Combine(AppContext.BaseDirectory, "TestInventory.json"));
        }

        // One try, so a failure throws without the 10 s retry sleep.
        private static VMwareVirtualizationActions Connect(string server, string password = "secret")
        {
            return new VMwareVirtualizationActions(server, 443, "administrator", password, new LogManager(), false, 60000, 1);
        }

        private static IEnumerable<string> SnapshotNames(VMwareVm vm)
        {
            // Walks depth first, each name before its children's, so a root with one child gives
            // the root's name and then the child's.
            IEnumerable<string> Walk(IEnumerable<VirtualMachineSnapshotTree> trees) =>
                trees.SelectMany(t => new[] { t.Name }.Concat(Walk(t.ChildSnapshotList)));
            // A machine without snapshots has a null Snapshot, so it yields no names instead of
            // throwing.
            return vm.Snapshot == null ? Enumerable.Empty<string>() : Walk(vm.Snapshot.RootSnapshotList);
        }

        [Fact]
        public void Connect_LogsInToVcenter()
        {
            var actions = Connect("vc-connect");

            // The stub's FindEntityViews gives null when no machine matches, so this also shows
            // that GetVm turns that into an empty list.
            Assert.Empty(actions.GetVm());
        }

        [Fact]
        public void Connect_RefusesEsxHostWrongPasswordAndUnknownServer()
        {
            // Assert.Throws needs exactly System.Exception; the unknown server below raises the
            // stub's WebException, hence ThrowsAny there.
            var esx = Assert.Throws<Exception>(() => Connect("esx-connect"));
            Assert.Equal("VMware vCenter Server is required to run this tool. Server is: VMware ESX Server", esx.Message);

            var login = Assert.Throws<Exception>(() => Connect("vc-connect", "wrong"));
            Assert.Equal("Login on the Vim Client failed!", login.Message);

            var unknown = Assert.ThrowsAny<Exception>(() => Connect("nowhere.lab"));
            Assert.Contains("nowhere.lab", unknown.Message);
        }

        [Fact]
        public void GetVm_MapsToolsStatusAndCountsRootSnapshots()
        {
            // Keyed by name, which throws if two machines in this inventory share one.
            var vms = Connect("vc-list").GetVm().ToDictionary(v => v.Name);

            Assert.Equal(VmToolsStatusDTO.ToolsOk, vms["ok"].VmTools);
            Assert.Equal(VmToolsStatusDTO.ToolsOld, vms["old"].VmTools);
            Assert.Equal(VmToolsStatusDTO.ToolsNotInstalled, vms["notInstalled"].VmTools);
            Assert.Equal(VmToolsStatusDTO.ToolsNotRunning, vms["absent"].VmTools);
            Assert.Equal(2, vms["ok"].SnapshotNum);
            Assert.Equal(0, vms["old"].SnapshotNum);
            Assert.Equal("", vms["old"].GuestFullName);
        }

        [Fact]
        public void CheckRta_MeasuresCheckedMachinesInBootOrderAndTearsDown()
        {
            var actions = Connect("vc-measure");
            var vms = actions.GetVm();
            var byName = vms.ToDictionary(v => v.Name);
            foreach (var (name, bootOrder) in new[] { ("first", 1), ("second", 2), ("notRunning", 1), ("noHostName", 1) })
            {
                byName[name].Checked = true;
                byName[name].BootOrder = (short) bootOrder;
            }

            var minutes = actions.CheckRta(vms);

            Assert.Equal(RunStatus.OK, byName["first"].RunStatus);
            Assert.Equal(RunStatus.OK, byName["second"].RunStatus);
            // Expects the boot order 2 machine, measured after the order 1 group, to record the
            // longer time.
            Assert.True(byName["second"].VerificationTime > byName["first"].VerificationTime);
            Assert.True(minutes > 0);
            // Unchecked machines are left out of the run and keep NONE.
            Assert.Equal(RunStatus.NONE, byName["unchecked"].RunStatus);
            Assert.Equal(RunStatus.ERROR, byName["notRunning"].RunStatus);
            Assert.Equal(RunStatus.ERROR, byName["noHostName"].RunStatus);
            // Compared as an exact string, so the text must stay as the library writes it.
            Assert.Equal("ERROR: Hearbeat not running", byName["noHostName"].RunMessage);
            // The failed machine's clone is still in the inventory after the run, which is how its
            // Moref can be read for the expected message.
            var after = actions.GetVm().ToDictionary(v => v.Name);
            Assert.Equal($"Current virtual machine with key {after["notRunning.quamerel.rta"].Moref} does not have VMware tools running",
                byName["notRunning"].RunMessage);
            Assert.DoesNotContain("first.quamerel.rta", after.Keys);
            Assert.DoesNotContain("second.quamerel.rta", after.Keys);
            // Tear-down leaves first with only the snapshot named kept and second with none, so
            // whatever snapshots the run added are gone.
            Assert.Equal(new[] { "kept" }, SnapshotNames(after["first"]));
            Assert.Empty(SnapshotNames(after["second"]));
        }

        [Fact]
        public async Task CheckRta_CancelledBeforeStartOrDuringAGroupMarksCheckedMachinesError()
        {
            var actions = Connect("vc-cancel");
            var vms = actions.GetVm();
            vms[0].Checked = true;
            vms[1].Checked = true;
            vms[1].BootOrder = 2;
            // Cancelled before CheckRta starts: both machines of this two-machine inventory must
            // end as ERROR and no clone may be left, as the count of 2 shows.
            actions.GlobalCancellationToken.Cancel();

            actions.CheckRta(vms);

            Assert.All(vms, v => Assert.Equal(RunStatus.ERROR, v.RunStatus));
            Assert.Equal(2, actions.GetVm().Count);

            // Cancelled once the first group's machine is running: that machine stops at its guest
            // wait, the second group never starts.
            var midway = Connect("vc-cancel");
            var running = midway.GetVm();
            running[0].Checked = true;
            running[1].Checked = true;
            running[1].BootOrder = 2;
            // Runs on the pool beside CheckRta and cancels the shared token once the first group's
            // machine reports RUNNING; SpinUntil keeps polling until then.
            var canceller = Task.Run(() =>
            {
                SpinWait.SpinUntil(() => running[0].RunStatus == RunStatus.RUNNING);
                midway.GlobalCancellationToken.Cancel();
            });

            var minutes = midway.CheckRta(running);

            await canceller;
            Assert.True(minutes > 0);
            Assert.All(running, v => Assert.Equal(RunStatus.ERROR, v.RunStatus));
            var after = midway.GetVm();
            Assert.Equal("ERROR: Timeout exceeded, code: 102", running[0].RunMessage);
            Assert.DoesNotContain(after, v => v.Name == running[1].Name + ".quamerel.rta");
            Assert.Empty(SnapshotNames(after.Single(v => v.Name == running[1].Name)));

            // Cancelled while a clone that never reports a host name is awaited: the wait ends
            // at once instead of running out its timeout.
            var waiting = Connect("vc-cancel-wait");
            var silent = waiting.GetVm();
            silent[0].Checked = true;
            var waitCanceller = Task.Run(() =>
            {
                // The 5/6 progress prefix marks the step where the clone's host name is awaited.
                // The comparison with true copes with RunMessage still being null.
                SpinWait.SpinUntil(() => silent[0].RunMessage?.StartsWith("5/6") == true);
                waiting.GlobalCancellationToken.Cancel();
            });

            waiting.CheckRta(silent);

            await waitCanceller;
            Assert.Equal("ERROR: Timeout exceeded, code: 102", silent[0].RunMessage);
            Assert.Equal(RunStatus.ERROR, silent[0].RunStatus);
        }

        [Fact]
        public void CleanUp_DestroysLeftoverClonesAndRemovesRtaSnapshots()
        {
            var actions = Connect("vc-cleanup");

            actions.CleanUp();

            var vms = actions.GetVm();
            // Every leftover clone is gone, so app is the only machine. Baseline and patched, in
            // walk order, are the snapshots clean-up keeps.
            Assert.Equal(new[] { "app" }, vms.Select(v => v.Name));
            Assert.Equal(new[] { "baseline", "patched" }, SnapshotNames(vms[0]));
        }
    }
}
