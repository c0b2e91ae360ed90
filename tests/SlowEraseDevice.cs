/*
 * Wraps a S12ZDeviceStandIn as an IAlgoFpgaApi and passes every call through. After a mass-erase
 * command, it answers reads of the MB status word with 0xFFFFFFFF for two seconds, so the driver
 * must keep polling until the erase ends.
 */
using AlgoPhy;
using static AlgoBdmDesignObsariaS12Z.AlgoBdmDesignS12Z;

namespace AlgoObsariaS12Z.Tests
{
    /// <summary>
    /// The device stand-in with a slow chip: a mass erase (BDM_ERASE, or EXEC_CCOB of
    /// ERASE_ALL_BLOCKS) keeps the MB status word busy for two seconds.
    /// </summary>
    internal class SlowEraseDevice : IAlgoFpgaApi
    {
        private readonly S12ZDeviceStandIn _device;
        /// <summary>
        /// It starts at DateTime.MinValue, so the status is not held busy before the first mass
        /// erase.
        /// </summary>
        private DateTime _busyUntil;

        public SlowEraseDevice(S12ZDeviceStandIn device)
        {
            _device = device;
        }

        public void MBWriteMemory(uint value, uint address, bool lockBus)
        {
            // The app command is read from the wrapped device before the command word is
            // forwarded. So 0x13 counts as a mass erase only if ERASE_ALL_BLOCKS was already
            // written to MB_APP_CMD.
            if (address == MbRegister.MB_COMMAND_WORD && (value == 0x15 || value == 0x13 && _device.MBReadMemory(MbRegister.MB_APP_CMD, false) == S12ZConst.ERASE_ALL_BLOCKS))
            {
                _busyUntil = DateTime.UtcNow.AddSeconds(2);
            }
            _device.MBWriteMemory(value, address, lockBus);
        }

        public uint MBReadMemory(uint address, bool lockBus)
        {
            // Only the status word is held busy; reads of every other address go straight to the
            // wrapped device.
            return address == MbRegister.MB_STATUS_WORD && DateTime.UtcNow < _busyUntil ? 0xFFFFFFFF : _device.MBReadMemory(address, lockBus);
        }

        public void MBLoadByteCode(byte[] byteCode) => _device.MBLoadByteCode(byteCode);

        public void MBWriteMemory(byte[] data, uint address, uint length) => _device.MBWriteMemory(data, address, length);

        public void StartReadDmaTransfer(byte[] data, int length) => _device.StartReadDmaTransfer(data, length);

        public void SetPin(string pin, bool level) => _device.SetPin(pin, level);

        public void VioPowerUp(float voltage) => _device.VioPowerUp(voltage);

        public void VioPowerDown() => _device.VioPowerDown();

        public void VppPowerUp() => _device.VppPowerUp();

        public void VppPowerDown() => _device.VppPowerDown();
    }
}
