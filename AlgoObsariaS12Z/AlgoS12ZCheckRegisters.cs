/*
 * Post-region step that reads back each register in S12ZParms.RegisterCheckings through the BDM
 * design and compares its masked value with the expected one, in array order. The first mismatch
 * stops the step with a ViperException that gives the address, the expected value and the value
 * read. An empty list passes. Apart from Run and the flags, the IRun members return false or null.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using AlgoBase;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
    /// <summary>
    ///     Verify the configured S12Z registers against their expected values
    /// </summary>
    [Serializable]
    public class AlgoS12ZCheckRegisters: IRun
    {
        // member variables
        private S12ZParms _parms;
        /// <summary>
        /// Clearing Enabled makes ConstructOperationQueue leave this step out of the queue.
        /// </summary>
        private bool _enabled = true;
        private IAlgoFpgaApi _fpgaApi;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public bool Optional { get { return false; } }
        public string Name { get { return "Check S12Z registers"; } }
        public bool ModifiesDevice { get { return false; } }
        public bool RunSerial { get { return false; } }

        public AlgoS12ZCheckRegisters(IAlgoFpgaApi api, S12ZParms parameter)
        {
            _fpgaApi = api;
            _parms = parameter;
        }

        public void Run()
        {
            foreach (var element in _parms.RegisterCheckings)
            {
                // The check stops at the first failing register, so registers later in the array
                // are not read. The address prints as four hex digits and the values as two, e.g.
                // 0x06C3 expected 0x60.
                var response = _parms.AlgoBdmDesignS12Z.VerifyByte(element.Address, element.Value, element.Mask);

                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.AssertionValidationFailed, $"DUT {_parms.DutId}: Verify of register at address 0x{element.Address:X4} failed. Expected: 0x{element.Value:X2}, Actual: 0x{response.ResponseValue:X2}.");
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
