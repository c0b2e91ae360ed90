/*
 * Powers up the target through the FPGA interface. Run drives pins EX10 and EX9 low, raises VIO at
 * the VioVoltage level, then raises VPP and waits 10 ms. The only state is the FPGA handle and
 * VioVoltage, which can be changed any time before Run. The driver-communication members return
 * null and move no data.
 */
using AlgoBase;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;

namespace AlgoObsariaS12Z
{
        [Serializable]
        public class AlgoS12ZPowerUpOperation : IRun, IOperation
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;
            private IAlgoFpgaApi _fpgaApi;

            public AlgoS12ZPowerUpOperation(IAlgoFpgaApi fpgaApi)
            {
                _fpgaApi = fpgaApi;
                // Default level passed to VioPowerUp unless a caller sets VioVoltage before Run.
                this.VioVoltage = 3.3f;
            }

            public float VioVoltage { get; set; }

            #region IOperation Members

            public bool Optional
            {
                get { return false; }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public String Name
            {
                get { return "MCU Power Up"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            public bool RunSerial
            {
                get { return false; }
            }
            #endregion

            #region IRun Members

            /// <summary>
            /// The steps run strictly in sequence: both pins are set low before either supply is
            /// raised, and VIO is raised before VPP. The sleep blocks the calling thread.
            /// </summary>
            public void Run()
            {
               _fpgaApi.SetPin("EX10", false);
               _fpgaApi.SetPin("EX9", false);
               _fpgaApi.VioPowerUp(this.VioVoltage);
               _fpgaApi.VppPowerUp();
               Thread.Sleep(10); // Wait for DUT to power up
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }
            #endregion

            #region IDriverComs Members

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

            #endregion
        }
}
