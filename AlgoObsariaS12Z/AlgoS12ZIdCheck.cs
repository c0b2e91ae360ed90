/*
 * Reads the S12Z PARTID register over BDM, optionally compares it with a configured expected
 * value, and then reads the internal RC oscillator trim register. Both values are stored in the
 * shared AlgoS12ZData for later steps and are logged together in one info line. All device access
 * goes through _parms.AlgoBdmDesignS12Z. A failed read or a PARTID mismatch throws ViperException
 * and ends Run early.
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
    public class AlgoS12ZIdCheck : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        private S12ZParms _parms;
        private AlgoS12ZData _deviceData;
        private AlgoPhy.IAlgoFpgaApi _fpgaApi;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool Optional
        {
            get { return false; }
        }

        public string Name
        {
            get { return "ID Check"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Zero, which the constructor sets, turns the comparison in Run off; any other value must
        /// match the read PARTID exactly, in all 32 bits including the revision bits.
        /// </summary>
        [Configurable("Expected Part ID",
            ConfigurationAccess.UserAdvanced,
            "Enter the expected 32 bit PARTID value including the bits for the revision level. Verification only takes place if the value is not equal to zero.",
            ConfigurationPresentation.Visible)]
        public uint ExpectedPartIdValue { get; set; }

        public bool RunSerial
        {
            get { return false; }
        }

        public AlgoS12ZIdCheck(AlgoPhy.IAlgoFpgaApi api, S12ZParms parameter, AlgoS12ZData deviceData)
        {
            _fpgaApi = api;
            _parms = parameter;
            _deviceData = deviceData;
            ExpectedPartIdValue = 0;
        }

        public void Run()
        {
            // Both register reads use this as their output buffer, so the trim read overwrites the
            // PARTID value; PARTID is copied into _deviceData before that happens.
            uint registerValue = 0;
            // Verify expected Part ID with current Part ID
            if(_parms.AlgoBdmDesignS12Z.ReadDword(ref registerValue, S12ZConst.S12Z_PARTID_ADDRESS) != 0)  // PARTID
            {
                throw new ViperException(ErrorCodes.AccessError, string.Format("DUT {0}: Failed to read PARTID register.", _parms.DutId));
            }
            // PARTID is stored before the comparison, so after a mismatch the shared device data
            // still holds the value that was actually read.
            _deviceData.PartId = registerValue;

            // The message is built here but logged only at the end, so a mismatch or a failed trim
            // read throws without writing any info line.
            string InfoMsg = string.Format("DUT {0}: PARTID=0x{1:X8}", _parms.DutId, _deviceData.PartId);
            if (ExpectedPartIdValue != 0 && _deviceData.PartId != ExpectedPartIdValue)
            {
                throw new ViperException(ErrorCodes.AccessError, string.Format("DUT {0} PARTID mismatch. Expected 0x{1:X8} Actual 0x{2:X8}.", _parms.DutId, ExpectedPartIdValue, _deviceData.PartId));
            }

            // Read internal RC oscillator factory trim
            if (_parms.AlgoBdmDesignS12Z.ReadDword(ref registerValue, S12ZConst.S12Z_TRIM_ADDRESS) != 0)  // CPMUIRCTRIM
            {
                throw new ViperException(ErrorCodes.AccessError, string.Format("DUT {0}: Failed to read CPMUIRCTRIM register.", _parms.DutId));
            }
            // This keeps bits 16 to 25 of the dword: for 0x01230000, shifting gives 0x0123 and
            // masking with 0x3FF leaves 0x123.
            _deviceData.IrcTrimValue = (ushort)((registerValue >> 16) & 0x3FF);
            InfoMsg = InfoMsg + string.Format(", IRCTRIM=0x{0:X4}", _deviceData.IrcTrimValue);
            Logger.Info(InfoMsg);
        }

        /// <summary>
        /// Validate and Test return false without adding anything to errors, and the data and
        /// message members below return null.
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
