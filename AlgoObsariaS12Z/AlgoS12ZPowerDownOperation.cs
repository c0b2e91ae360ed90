/*
 * Powers the target MCU down in a fixed sequence: it drives pin EX10 low, waits 1 ms, switches off
 * Vpp and then Vio through the FPGA API, and waits another 10 ms before returning.
 */
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;

namespace AlgoObsariaS12Z
{
    [Serializable]
    public class AlgoS12ZPowerDownOperation : IRun
    {
        private bool _enabled = true;

        public bool Optional => false;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public String Name => "MCU Power Down";

        public bool ModifiesDevice => false;
        private IAlgoFpgaApi _fpgaApi;

        public AlgoS12ZPowerDownOperation(IAlgoFpgaApi fpgaApi)
        {
            _fpgaApi = fpgaApi;
        }

        /// <summary>
        /// RunSerial and ModifiesDevice are both false; Validate and Test return false, and the
        /// GetData, PutData, Get and Put hooks return null.
        /// </summary>
        public bool RunSerial => false;

        public void Run()
        {
            _fpgaApi.SetPin("EX10", false);
            Thread.Sleep(1);
            _fpgaApi.VppPowerDown();
            _fpgaApi.VioPowerDown();
            Thread.Sleep(10);
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
