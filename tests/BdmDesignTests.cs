/*
 * Drives the BDM design's non-DMA calls directly on S12ZDeviceStandIn with a 2500-byte buffer,
 * which is larger than one 1 KB chunk. It loads RAM and reads it back, verifies it, then writes
 * flash and reads that back. A changed byte must then fail both the verify and a rewrite, and a
 * buffer that is too short must return a status code.
 */
using AlgoBdmDesignObsariaS12Z;
using AlgoPhy;
using Xunit;

namespace AlgoObsariaS12Z.Tests
{
    /// <summary>
    /// The BDM design's calls without DMA, on more than one 1 KB chunk.
    /// </summary>
    public class BdmDesignTests
    {
        [Fact]
        public void NoDmaCallsMoveDataInOneKilobyteChunks()
        {
            var device = new S12ZDeviceStandIn();
            var algo = Bench.Init(device);
            var bdm = algo.S12ZParms.AlgoBdmDesignS12Z;
            algo.PowerUp.Run();
            // The test expects false from the reset into BDM before any transfer. The out value is
            // not used.
            Assert.False(bdm.ResetToBdm(1000000, 0xC000, 0xFDFF, out _));
            var data = new byte[2500];
            new Random(7).NextBytes(data);
            data[2000] = 0x5A;
            var back = new byte[2500];

            Assert.Equal(0u, bdm.LoadRamNoDma(0x1000, 2500, data));
            Assert.Equal(0u, bdm.ReadMemoryNoDma(0x1000, 2500, back));
            Assert.Equal(data, back);
            Assert.False(bdm.VerifyMemoryNoDma(0x1000, 2500, data).Fail);

            Assert.False(bdm.WriteFlashNoDma(0xFE0000, 2500, data, 15000, 0x06, 0x1100, 512).Fail);
            Assert.Equal(0u, bdm.ReadMemoryNoDma(0xFE0000, 2500, back));
            Assert.Equal(data, back);

            data[2000] = 0xA5;
            var response = bdm.VerifyMemoryNoDma(0x1000, 2500, data);
            Assert.True(response.Fail);
            // The changed byte sits at index 2000, so the reported address is 0x1000 + 2000 =
            // 0x17D0.
            Assert.Contains("Address:0x17D0", response.ResponseString);
            Assert.True(bdm.WriteFlashNoDma(0xFE0000, 2500, data, 15000, 0x06, 0x1100, 512).Fail);

            // A length of 8 with a 4-byte buffer returns the buffer-size status instead of
            // throwing.
            Assert.Equal((uint)AlgoBdmDesignS12Z.MbStatusCodes.STATUS_BUFFER_SIZE_ERROR, bdm.LoadRamNoDma(0x1000, 8, new byte[4]));
        }
    }
}
