/*
 * Connects on port 443, prints each machine's name, tools status and snapshot count, then picks a
 * mode from the arguments. With pairs it marks the named machines as checked, sets their boot
 * order and passes the whole list to CheckRta, then prints every machine's status, message and
 * time. Without pairs it runs CleanUp and lists the machines again. The exit code is 0 on success,
 * 1 for any exception, including bad arguments, and 2 for too few arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUAMEREL.DRCalculator.Core;
using QUAMEREL.DRCalculator.Core.DTO;

// RtaCheck server user password [name=bootOrder ...]
// Lists the machines; with name=bootOrder pairs measures those machines' recovery time, without
// them removes the clones and snapshots left by earlier runs.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: RtaCheck server user password [name=bootOrder ...]");
    return 2;
}

try
{
    var actions = new VMwareVirtualizationActions(args[0], 443, args[1], args[2], new LogManager(), false, 60000, 3);
    var machines = actions.GetVm();
    PrintList(machines);

    if (args.Length > 3)
    {
        foreach (var pair in args.Skip(3))
        {
            var parts = pair.Split('=');
            // Names must match exactly. A pair without '=' or with an order that is not a number
            // throws, which the catch below turns into exit code 1.
            var vm = machines.FirstOrDefault(m => m.Name == parts[0])
                     ?? throw new ArgumentException("No virtual machine named " + parts[0]);
            vm.Checked = true;
            vm.BootOrder = short.Parse(parts[1]);
        }
        var minutes = actions.CheckRta(machines);
        foreach (var vm in machines)
            Console.WriteLine($"{vm.Name}\t{vm.RunStatus}\t{vm.RunMessage}\t{vm.VerificationTime} ms");
        Console.WriteLine($"Run took {minutes:F2} minutes");
    }
    else
    {
        actions.CleanUp();
        Console.WriteLine("After clean-up:");
        PrintList(actions.GetVm());
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

static void PrintList(IEnumerable<VMwareVm> machines)
{
    foreach (var vm in machines)
        Console.WriteLine($"{vm.Name}\t{vm.VmTools}\tsnapshots: {vm.SnapshotNum}");
}
