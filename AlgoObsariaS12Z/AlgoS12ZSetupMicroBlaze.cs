/*
 * Prepares MicroBlaze support for an S12Z job. Run loads byte code through MicroBlazeHandler,
 * using the BDM design from the parameters and the FPGA handle. It then performs the startup
 * handshake with that code through the same design object. The handle and parameters come from the
 * constructor, and AlgoBdmDesignS12Z must be set before Run.
 */
using AlgoBase;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;

namespace AlgoObsariaS12Z
{
    [Serializable]
    public class AlgoS12ZSetupMicroBlaze : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        private S12ZParms _parms;
        private readonly IAlgoFpgaApi _fpgaApi;

        public AlgoS12ZSetupMicroBlaze(IAlgoFpgaApi fpgaApi, S12ZParms parms)
        {
            _fpgaApi = fpgaApi;
            _parms = parms;
        }

        #region IOperation Members

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            // Assignments are discarded, so Enabled always reports true and this step cannot be
            // switched off.
            set { /*do nothing*/ }
        }

        public String Name
        {
            get { return "Setup MicroBlaze support"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        #endregion

        #region IRun Members

        public void Run()
        {
            // The byte code has to be loaded before the handshake, since the handshake talks to
            // the running code.
            MicroBlazeHandler.LoadByteCode(_parms.AlgoBdmDesignS12Z, _fpgaApi);
            _parms.AlgoBdmDesignS12Z.HandshakeWithMbCodeAtStartup();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }


        #endregion

        #region IDriverComs Members

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// The data members return empty arrays here, while Put and Get return null.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[] { };
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }

        public bool RunSerial
        {
            get { return false; }
        }

        #endregion
    }
}
