/*
 * Builds an AlgoS12Z bound to a device, makes random images with the special features written in,
 * and runs an operation queue between power-up and power-down. Read reuses Run with a fresh
 * VerifyAnyway driver and the Slimload flow. It returns the buffer that this run fills from the
 * chip.
 */
using AlgoBase;
using AlgoObsariaS12Z;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ExampleHost;

namespace AlgoObsariaS12Z.Tests
{
    /// <summary>
    /// Sets the driver up and runs its queues on the device stand-in, as the example host does.
    /// </summary>
    internal static class Bench
    {
        public static AlgoS12Z Init(IAlgoFpgaApi device, JobProgVerifyProcess job = JobProgVerifyProcess.Reprogram, int bce = 4)
        {
            var algo = new AlgoS12Z { FpgaApi = device, DutId = 1, JobProcessEnum = job, JobBceProcessEnum = (JobBceProcess)bce };
            algo.Init();
            return algo;
        }

        /// <summary>
        /// Random data in every region, with the special features written in.
        /// </summary>
        public static byte[] Image(AlgoS12Z algo, int seed)
        {
            // A runner with no device is enough here, because it is used only for its image size
            // and to write the special features into the image.
            var runner = new OperationQueueRunner(algo, null);
            var image = new byte[runner.ImageSize];
            new Random(seed).NextBytes(image);
            runner.ApplySpecialFeatures(image);
            return image;
        }

        public static void Run(AlgoS12Z algo, S12ZDeviceStandIn device, ExecutionFlowType flow, byte[] image, params int[] regions)
        {
            var queue = algo.ConstructOperationQueue(flow, regions);
            algo.PowerUp.Run();
            try
            {
                new OperationQueueRunner(algo, device).Run(queue, image);
            }
            finally
            {
                // Power-down sits in finally, so a queue that throws still powers the device down
                // before the exception reaches the test.
                algo.PowerDown.Run();
            }
        }

        public static byte[] Read(S12ZDeviceStandIn device, params int[] regions)
        {
            var algo = Init(device, JobProgVerifyProcess.VerifyAnyway);
            var image = new byte[new OperationQueueRunner(algo, device).ImageSize];
            Run(algo, device, ExecutionFlowType.Slimload, image, regions);
            return image;
        }
    }
}
