/*
 * Runs the AlgoS12Z driver end to end through Bench and S12ZDeviceStandIn. It covers the region
 * layout, the byte-code handshake, empty-socket detection, queue construction, program and verify,
 * security, ID and register checks, blank check, config bytes, Program Once and Put. Most tests
 * program through Bench.Run and check with Bench.Read on the same device, so what one run writes
 * carries into the next. Each case builds its drivers with the job and blank-check settings it
 * needs.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ExampleHost;
using ViperExceptions;
using Xunit;

namespace AlgoObsariaS12Z.Tests
{
    /// <summary>
    /// The driver's jobs, run through the example host's queue runner on the device stand-in.
    /// Image layout: EEPROM 0..512, P-Flash ..131072, P-Flash with Config Field ..131584, Program
    /// Once Field ..131648.
    /// </summary>
    public class DriverJobsTests
    {
        private const int ConfigField = 131072, OnceField = 131584;

        [Fact]
        public void InitBuildsTheRegionsAndShakesHandsWithTheByteCode()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);

            // Each tuple is map offset, slice count and slice size. The region sizes 128*4 = 512,
            // 255*512 = 130560, 1*512 and 8*8 = 64 give the image boundaries 512, 131072, 131584
            // and 131648.
            Assert.Equal(new (long, long, long)[] { (0x100000, 128, 4), (0xFE0000, 255, 512), (0xFFFE00, 1, 512), (0x1FC0C0, 8, 8) },
                algo.MemoryRegions.Select(r => (r.MemoryMapOffset, r.NumberOfSlices, r.SliceSizeBytes)));

            // With null byte code loaded, no handshake arrives, so the startup handshake throws.
            device.MBLoadByteCode(null);
            var e = Assert.Throws<ViperException>(() => algo.S12ZParms.AlgoBdmDesignS12Z.HandshakeWithMbCodeAtStartup());
            Assert.Contains("Missed 1st HS", e.Message);
        }

        [Fact]
        public void EmptySocketTestAnswersTrueOnlyForAnEmptySocket()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);

            Assert.False(algo.DoEmptySocketTest());
            device.ChipPresent = false;
            Assert.True(algo.DoEmptySocketTest());
        }

        [Fact]
        public void OperationQueueFollowsTheJobAndMarginSettings()
        {
            var algo = Bench.Init(new S12ZDeviceStandIn());
            algo.MarginVerifySelection = S12ZAlgoFeatureSelection.Enable;
            var pre = algo.PreRegionOperations;
            var margins = algo.PreRegionOperationsSet2;

            var queue = algo.ConstructOperationQueue(ExecutionFlowType.Process, new[] { 0, 1 }).ToList();
            // With margin verify on and regions 0 and 1, the queue holds the three pre-region
            // operations, the erase and one RegionProcess entry. Then come margin operations 1, 2
            // and 0, with a RegionVerify entry after each of the first two, and last the
            // post-region operation. Entries with a null Operation carry only their Type, which
            // the next assertion checks.
            Assert.Equal(new IRun[] { pre[0], pre[1], pre[2], algo.EraseOperation, null, margins[1], null, margins[2], null, margins[0], algo.PostRegionOperations[0] },
                queue.Select(o => o.Operation));
            Assert.Equal(new[] { DriverOperationType.RegionProcess, DriverOperationType.RegionVerify, DriverOperationType.RegionVerify },
                queue.Where(o => o.Operation == null).Select(o => o.Type));

            algo.JobProcessEnum = JobProgVerifyProcess.VerifyAnyway;
            algo.MarginVerifySelection = S12ZAlgoFeatureSelection.Disable;
            queue = algo.ConstructOperationQueue(ExecutionFlowType.Process, new[] { 0 }).ToList();
            // VerifyAnyway with margins off drops the erase and margin steps, leaving one
            // RegionVerify entry between the pre and post operations.
            Assert.Equal(new IRun[] { pre[0], pre[1], pre[2], null, algo.PostRegionOperations[0] }, queue.Select(o => o.Operation));
            Assert.Equal(DriverOperationType.RegionVerify, queue[3].Type);

            // An empty region list throws instead of producing a queue with no region step.
            var e = Assert.Throws<ViperException>(() => algo.ConstructOperationQueue(ExecutionFlowType.Slimload, new int[0]));
            Assert.Contains("without a region enabled", e.Message);
        }

        [Fact]
        public void ProcessWithMarginVerifyProgramsAllRegionsAndReadGivesThemBack()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);
            algo.MarginVerifySelection = S12ZAlgoFeatureSelection.Enable;
            var image = Bench.Image(algo, 1);

            // A clone is run so the original image stays untouched for the comparison, whatever
            // the run does to its buffer.
            Bench.Run(algo, device, ExecutionFlowType.Process, (byte[])image.Clone(), 0, 1, 2, 3);

            Assert.Equal(image, Bench.Read(device, 0, 1, 2, 3));
        }

        [Fact]
        public void VerifyOfADifferentChipFailsWithTheVerifyError()
        {
            var device = new S12ZDeviceStandIn();
            var image = Bench.Image(Bench.Init(device), 2);
            Bench.Run(Bench.Init(device), device, ExecutionFlowType.Process, image, 0);

            // Region 0 is mapped at 0x100000, so flipping a bit at image index 100 gives a
            // mismatch at 0x100000 + 0x64 = 0x100064.
            image[100] ^= 0x01;
            var e = Assert.Throws<ViperException>(() =>
                Bench.Run(Bench.Init(device, JobProgVerifyProcess.VerifyAnyway), device, ExecutionFlowType.Process, image, 0));
            Assert.Equal(ErrorCodes.VerifyError, e.ErrorCode);
            Assert.Contains("at address: 0x100064", e.Message);
        }

        [Fact]
        public void SecuredChipIsMassErasedOnReprogramAndRefusedOnVerify()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);
            // FSecByte 0x00 is set through a throwaway runner, and the runners built later for the
            // same algo write it into the image, so the chip ends up secured.
            new OperationQueueRunner(algo, device).SetSpecialFeature("FSecByte", new byte[] { 0x00 });
            Bench.Run(algo, device, ExecutionFlowType.Process, Bench.Image(algo, 3), 0, 1, 2);

            var e = Assert.Throws<ViperException>(() =>
                Bench.Run(Bench.Init(device, JobProgVerifyProcess.VerifyAnyway), device, ExecutionFlowType.Process, Bench.Image(algo, 3), 0));
            Assert.Contains("Device secured", e.Message);

            // The reprogram driver reaches the chip through SlowEraseDevice, so the mass erase of
            // the secured chip holds the status busy for two seconds and the driver must wait it
            // out. The runner itself uses the plain device.
            algo = Bench.Init(new SlowEraseDevice(device));
            var image = Bench.Image(algo, 4);
            Bench.Run(algo, device, ExecutionFlowType.Process, image, 0, 1, 2);
            // Only regions 0 to 2 were run, so the Program Once Field is left out of the
            // comparison.
            Assert.Equal(image[..OnceField], Bench.Read(device, 0, 1, 2)[..OnceField]);
        }

        [Fact]
        public void IdCheckReportsPartIdAndTrimOnceAndRejectsAnotherPartId()
        {
            var device = new S12ZDeviceStandIn { PartId = 0x01C20300, IrcTrim = 0xF123 };
            var algo = Bench.Init(device, JobProgVerifyProcess.VerifyAnyway);
            // The run takes no image and no region. The part ID and trim it reads are what
            // CollectDeviceInfo reports next.
            Bench.Run(algo, device, ExecutionFlowType.Process, null);

            // IrcTrim 0xF123 is reported as 0x123, and the part ID without its leading zero.
            Assert.Contains("\"driverDeviceInfo\":{\"PARTID\":\"0x1C20300\",\"CPMUIRCTRIM\":\"0x123\"}", algo.CollectDeviceInfo());
            // A second call returns an empty object, so the collected info is handed out only
            // once.
            Assert.Contains("\"driverDeviceInfo\":{}", algo.CollectDeviceInfo());

            // Raising the expected part ID by one makes the next run's ID check throw with both
            // values in the message.
            algo.PreRegionOperations.OfType<AlgoS12ZIdCheck>().Single().ExpectedPartIdValue = 0x01C20301;
            var e = Assert.Throws<ViperException>(() => Bench.Run(algo, device, ExecutionFlowType.Process, null));
            Assert.Contains("PARTID mismatch. Expected 0x01C20301 Actual 0x01C20300", e.Message);
        }

        [Fact]
        public void BlankCheckOnlyRefusesDataAndEraseModeLeavesABlankUnsecuredChip()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);
            Bench.Run(algo, device, ExecutionFlowType.Process, Bench.Image(algo, 5), 0, 1, 2);

            // Blank-check mode 2 on the chip just programmed refuses with the not-blank message.
            var e = Assert.Throws<ViperException>(() => Bench.Run(Bench.Init(device, bce: 2), device, ExecutionFlowType.Process, null));
            Assert.Equal("DUT 1: Device not blank!", e.Message);

            // With the default mode 4 and no image or region, the run erases the chip through
            // SlowEraseDevice. Afterwards every byte up to the Program Once Field reads 0xFF
            // except the one at ConfigField + 15, which reads 0xFE.
            algo = Bench.Init(new SlowEraseDevice(device));
            Bench.Run(algo, device, ExecutionFlowType.Process, null);
            var blank = Enumerable.Repeat((byte)0xFF, OnceField).ToArray();
            blank[ConfigField + 15] = 0xFE;
            Assert.Equal(blank, Bench.Read(device, 0, 1, 2)[..OnceField]);
        }

        [Fact]
        public void OtherConfigBytesEraseTheLastSectorBeforeProgramming()
        {
            var device = new S12ZDeviceStandIn();
            // Both option bytes use the same device, so the second pass programs over the Config
            // Field written by the first. It can only match the image if that sector is erased
            // first.
            foreach (var option in new byte[] { 0x7F, 0xBF })
            {
                var algo = Bench.Init(device, bce: 0);
                new OperationQueueRunner(algo, device).SetSpecialFeature("FOptByte", new[] { option });
                var image = Bench.Image(algo, option);
                Bench.Run(algo, device, ExecutionFlowType.Process, image, 2);

                Assert.Equal(image[ConfigField..OnceField], Bench.Read(device, 2)[ConfigField..OnceField]);
            }
        }

        [Fact]
        public void ProgramOnceRecordRefusesASecondProgram()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);
            var image = Bench.Image(algo, 6);
            Bench.Run(algo, device, ExecutionFlowType.Process, image, 3);
            Assert.Equal(image[OnceField..], Bench.Read(device, 3)[OnceField..]);

            // Programming the Program Once Field a second time fails on its first record, index 0,
            // with the flash-program error code.
            var e = Assert.Throws<ViperException>(() => Bench.Run(Bench.Init(device), device, ExecutionFlowType.Process, image, 3));
            Assert.Equal(ErrorCodes.FlashOper_Program_Flash_Failed, e.ErrorCode);
            Assert.Contains("Program Once command failed at index=0", e.Message);
        }

        [Fact]
        public void RegisterCheckFailsOnAWrongRegisterValue()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);
            // The expected value of the register at 0x03C0 is set to 0x00 while the device answers
            // 0x01, so the register check throws with both values.
            algo.RegisterCheckings.Single(r => r.Address == 0x03C0).Value = 0x00;

            var e = Assert.Throws<ViperException>(() => Bench.Run(algo, device, ExecutionFlowType.Process, null));
            Assert.Equal(ErrorCodes.AssertionValidationFailed, e.ErrorCode);
            Assert.Contains("register at address 0x03C0 failed. Expected: 0x00, Actual: 0x01.", e.Message);
        }

        [Fact]
        public void PutAcknowledgesOnlyTheAlgoCommands()
        {
            var algo = Bench.Init(new S12ZDeviceStandIn());

            // algo_read and algo_lfm are acknowledged with ok, while algo_erase gets unknown
            // command.
            Assert.Equal("ok", algo.Put("algo_read"));
            Assert.Equal("ok", algo.Put("algo_lfm"));
            Assert.Equal("unknown command", algo.Put("algo_erase"));
        }
    }
}
