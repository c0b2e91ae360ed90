// Stand-in for the programmer host's physical layer: the FPGA interface a driver talks through,
// the MicroBlaze byte-code loader and the response of a MicroBlaze call.
using DataIO.Logger;

namespace AlgoPhy
{
    /// <summary>
    /// The programmer's FPGA: MicroBlaze memory (registers and RAM), DMA, pins and supplies.
    /// </summary>
    public interface IAlgoFpgaApi
    {
        void MBLoadByteCode(byte[] byteCode);

        void MBWriteMemory(uint value, uint address, bool lockBus);

        void MBWriteMemory(byte[] data, uint address, uint length);

        uint MBReadMemory(uint address, bool lockBus);

        void StartReadDmaTransfer(byte[] data, int length);

        void SetPin(string pin, bool level);

        void VioPowerUp(float voltage);

        void VioPowerDown();

        void VppPowerUp();

        void VppPowerDown();
    }

    /// <summary>
    /// A design that runs on the MicroBlaze and brings its byte code.
    /// </summary>
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        public static void LoadByteCode(IMicroBlaze microBlaze, IAlgoFpgaApi api)
        {
            api.MBLoadByteCode(microBlaze.GetByteCode());
        }
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }

    public static class FpgaDesign
    {
        public static DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
