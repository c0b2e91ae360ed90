// The example host: loads the driver and runs it on the device stand-in, as the programmer's host
// software does.
//   dotnet run --project example -- process|verify|read IMAGE [--chip FILE] [--regions 0,1,3]
//       [--margin] [--bce N] [--partid HEX] [--feature NAME=HEX]
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoObsariaS12Z;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ExampleHost;
using ViperExceptions;

// Exit codes are 2 for bad usage, 1 for an empty socket or a ViperException, and 0 for a pass.
if (args.Length < 2 || !new[] { "process", "verify", "read" }.Contains(args[0]))
{
    Console.WriteLine("usage: process|verify|read IMAGE [--chip FILE] [--regions 0,1,3] [--margin] [--bce N] [--partid HEX] [--feature NAME=HEX]");
    return 2;
}

var mode = args[0];
// Returns the word after the flag, or null when the flag is absent.
string Option(string name) => Array.IndexOf(args, name) is var i && i >= 0 ? args[i + 1] : null;
var chip = Option("--chip");
var device = new S12ZDeviceStandIn();
if (chip != null && File.Exists(chip))
{
    device.LoadChip(chip);
}

var algo = new AlgoS12Z { FpgaApi = device, DutId = 1 };
if (mode == "process")
{
    algo.JobProcessEnum = JobProgVerifyProcess.Reprogram;
}
if (args.Contains("--margin"))
{
    algo.MarginVerifySelection = S12ZAlgoFeatureSelection.Enable;
}
if (Option("--bce") is { } bce)
{
    // The number is taken as the enum's value, for example 4 for BlankcheckAndEraseIfNecessary.
    algo.JobBceProcessEnum = (JobBceProcess)int.Parse(bce);
}

var runner = new OperationQueueRunner(algo, device);
try
{
    // Init comes first because the part-id check and the feature properties are reached through
    // the operation lists and regions the driver exposes.
    algo.Init();
    if (Option("--partid") is { } partId)
    {
        algo.PreRegionOperations.OfType<AlgoS12ZIdCheck>().Single().ExpectedPartIdValue = Convert.ToUInt32(partId, 16);
    }
    // The bound stops one short of the end, so a trailing --feature with no value is skipped. The
    // hex may carry a 0x prefix.
    for (var i = 0; i < args.Length - 1; i++)
    {
        if (args[i] == "--feature")
        {
            var feature = args[i + 1].Split('=');
            runner.SetSpecialFeature(feature[0], Convert.FromHexString(feature[1].Replace("0x", "")));
        }
    }

    var errors = new Collection<DriverValidationError>();
    // The Validate result is only printed, and the run goes on either way.
    Console.WriteLine($"Validate: {algo.Validate(ref errors)}");
    foreach (var error in errors)
    {
        Console.WriteLine(error);
    }

    var empty = algo.DoEmptySocketTest();
    Console.WriteLine($"Empty socket: {empty}");
    if (empty)
    {
        return 1;
    }

    var image = (mode == "read" ? [] : File.ReadAllBytes(args[1])).AppendPadding(runner.ImageSize, 0xFF).ToArray();
    if (mode != "read")
    {
        // Features are written after the file bytes, so they override them.
        runner.ApplySpecialFeatures(image);
    }
    var regions = (Option("--regions") ?? "0,1,2,3").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    var queue = algo.ConstructOperationQueue(mode == "read" ? ExecutionFlowType.Slimload : ExecutionFlowType.Process, regions);

    // PowerDown sits in finally, so the supplies go down even when a step throws.
    algo.PowerUp.Run();
    try
    {
        runner.Run(queue, image);
    }
    finally
    {
        algo.PowerDown.Run();
    }

    if (mode == "read")
    {
        File.WriteAllBytes(args[1], image);
    }
    Console.WriteLine(algo.CollectDeviceInfo());
    Console.WriteLine($"{mode}: passed");
    return 0;
}
catch (ViperException e)
{
    Console.WriteLine($"Error {e.ErrorCode}: {e.Message}");
    return 1;
}
finally
{
    // The chip is saved even after a failure, so a later run sees the partly changed device.
    if (chip != null)
    {
        device.SaveChip(chip);
    }
}
