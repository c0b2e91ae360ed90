/*
 * Brings an S12Z device into background debug mode and prepares it for later operations. It resets
 * into BDM at the configured IRC frequency and checks the security bit in the returned BDCCSR
 * status. When the job settings require it, it mass erases the device, and it refuses to continue
 * with a secured device. It then writes the configured register list, sets the BDCCSR working
 * value, raises the sequencer rate and verifies BDCCSR. For JobProcess 0 it also loads the flash
 * driver into target RAM. Every step throws ViperException on failure, so each later step runs
 * only after all earlier ones succeed.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
    [Serializable]
    public class AlgoS12ZInitializeBdm : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        private IAlgoFpgaApi _fpgaApi;
        private S12ZParms _parms;
        private AlgoS12ZData _deviceData;

        public AlgoS12ZInitializeBdm(AlgoPhy.IAlgoFpgaApi fpgaApi, S12ZParms parms, AlgoS12ZData deviceData)
        {
            _fpgaApi = fpgaApi;
            _parms = parms;
            _deviceData = deviceData;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Initialize S12Z BDM"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void Run()
        {
            // This is set only by the security decision below, and it stays false unless
            // JobProcess is 0.
            bool eraseRequired = false;
            ushort statusBdc;

            // Activate BDM with default MCU settings
            if (_parms.AlgoBdmDesignS12Z.ResetToBdm(_parms.BdmInitIrcFrequency, S12ZConst.BDCCSR_RESET_VALUE, S12ZConst.BDCCSR_MASK, out statusBdc))
            {
                throw new ViperException(ErrorCodes.ApiErrorClearDioDaq, string.Format("DUT {0}: BDM activation failed. BDCSCR: {1:X4}.", _parms.DutId, statusBdc));
            }
            // A clear UNSEC bit means the device is secured, so masking the status with
            // BDCCSR_UNSEC gives zero.
            if( (statusBdc & S12ZConst.BDCCSR_UNSEC) == 0)  // Device is secure
            {
                _deviceData.DeviceSecured = true;
                S12ZHelper.WriteDebugLine("DUT {0} is secure.", _parms.DutId);
                // A secured device is erased for JobBceProcess 1, 3 or 4, while an unsecured one
                // is erased only for 1 or 3, so value 4 leads to an erase only when the device is
                // secured.
                if (_parms.JobProcess == 0 && ((_parms.JobBceProcess == 1) || (_parms.JobBceProcess == 3) || (_parms.JobBceProcess == 4)))
                    eraseRequired = true;
            }
            else
            {              
                if (_parms.JobProcess == 0 && ((_parms.JobBceProcess == 1) || (_parms.JobBceProcess == 3))) // For blank or verify required, device needs to be unsecured
                    eraseRequired = true;
            }
            // Perform Mass Erase if required.
            MbApiResponse response;
            // A successful erase clears DeviceSecured so the check below passes; without an erase,
            // a secured device stops the run at that check.
            if (eraseRequired)
            {
                Logger.Info(string.Format("DUT {0}: +++ Mass Erase +++ Mass Erase +++ Mass Erase +++", _parms.DutId));
                response = _parms.AlgoBdmDesignS12Z.BdmErase(_parms.EraseTimeout);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.EraseFail, string.Format("DUT {0}: Mass Erase failed. BDCSCR: {1:X4}.", _parms.DutId, response.ResponseValue));
                }
                _deviceData.DeviceSecured = false;
            }
            // Verify device is unsecure
            if (_deviceData.DeviceSecured)
            {
                throw new ViperException(ErrorCodes.ApiErrorClearDioDaq, string.Format("DUT {0}: Device secured. BDCSCR: {1:X4}.", _parms.DutId, statusBdc));
            }
            uint writeResult;
            // Set the target registers
            foreach (Register reg in _parms.RegisterSettings)
            {
                writeResult = _parms.AlgoBdmDesignS12Z.WriteByte(reg.Address, reg.Value);
                if (writeResult != 0)
                {
                    throw new ViperException(ErrorCodes.ApiErrorClearDioDaq, string.Format("DUT {0}: Register initialization at address 0x{1:X4} failed.", _parms.DutId, reg.Address));
                }
            }
            // Set required BDCSCR value after register setting since some bit might be set/clear on write to a register.
            writeResult = _parms.AlgoBdmDesignS12Z.WriteBdc(S12ZConst.BDCCSR_ENBDC_CLKSW);
            if (writeResult != 0)
            {
                throw new ViperException(ErrorCodes.ApiErrorClearDioDaq, string.Format("DUT {0}: BDCCSR initialization failed.", _parms.DutId));
            }
            // Increase BDM frequency to maximum.
            if (_parms.AlgoBdmDesignS12Z.InitializeSequencer(25000000))
            {
                throw new ViperException(ErrorCodes.ApiErrorClearDioDaq, string.Format("DUT {0}: BDM frequency could not be increased.", _parms.DutId));
            }
            // Verify BDCCSR after changing clock
            response = _parms.AlgoBdmDesignS12Z.VerifyBdcStatus(S12ZConst.BDCCSR_WORK_VALUE, S12ZConst.BDCCSR_MASK);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyError, string.Format("DUT {0}: BDCCSR Verify Fail - Expected: 0x{1:X4}, Actual: 0x{2:X4}.", _parms.DutId, S12ZConst.BDCCSR_WORK_VALUE, response.ResponseValue));
            }

            // This runs only for JobProcess 0 with a flash driver configured. DeviceSecured is
            // false here, because a secured device has already thrown above.
            if (_parms.JobProcess == 0 && !_deviceData.DeviceSecured && (_parms.FlashDriver != null))
            {
                // The driver code is placed directly after its data buffer: with DataBufferAddress
                // 0x1000 and DataBufferLength 0x400, App.Length bytes are loaded starting at
                // 0x1400.
                writeResult = _parms.AlgoBdmDesignS12Z.LoadRamNoDma(_parms.FlashDriver.DataBufferAddress + _parms.FlashDriver.DataBufferLength, (uint)_parms.FlashDriver.App.Length, _parms.FlashDriver.App);
                if (writeResult != 0)
                {
                    throw new ViperException(ErrorCodes.ApiErrorClearDioDaq, string.Format("DUT {0}: Loading of FlashDriver failed.", _parms.DutId));
                }
            }
        }

        /// <summary>
        /// Validate and Test return false without adding errors, and the data and message members
        /// below return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }

        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }
    }
}
