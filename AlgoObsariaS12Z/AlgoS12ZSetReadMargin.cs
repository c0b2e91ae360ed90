/*
 * Sets the S12Z flash read margin on one DUT by running the set-field-margin CCOB command through
 * the BDM design held in the shared parameters. The constructor captures the parameter set and the
 * chosen level. Run logs the level name, executes the command and throws a ViperException if it
 * reports failure. The other interface members return fixed values.
 */
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
        [Serializable]
        public class AlgoS12ZSetReadMargin : IRun, IOperation
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;
            private IAlgoFpgaApi _fpgaApi;
            private S12ZParms _parms;
            /// <summary>
            /// Sent as a numeric command argument through a ushort cast, so FieldMargin0 goes out
            /// as 4.
            /// </summary>
            private S12ZMarginLevel _marginLevel;

            public AlgoS12ZSetReadMargin(IAlgoFpgaApi fpgaApi, S12ZParms parms, S12ZMarginLevel marginLevel)
            {
                _fpgaApi = fpgaApi;
                _parms = parms;
                _marginLevel = marginLevel;
            }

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
                get { return "Set Read Margin"; }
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

            public void Run()
            {
                S12ZHelper.WriteDebugLine($"DUT {_parms.DutId}: Set {Enum.GetName(typeof(S12ZMarginLevel), _marginLevel)}.");

                // Passes SET_FIELD_MARGIN with its parameter count, then _parms.EraseTimeout, the
                // flash start address and the level. The trailing zeros fill the remaining
                // argument slots.
                var ccobReturn = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.SET_FIELD_MARGIN, S12ZConst.SET_FIELD_MARGIN_PRM_CNT, _parms.EraseTimeout, _parms.FlashStartAddress, (ushort)_marginLevel, 0, 0, 0);
                if (ccobReturn.Fail)
                {
                    // The message names the DUT and the level by its enum name, e.g. "DUT 2:
                    // Execution of Set FieldMargin1 command failed!". The exception stops the
                    // operation with no retry.
                    throw new ViperException(ErrorCodes.CmndFailedExecution, $"DUT {_parms.DutId}: Execution of Set {Enum.GetName(typeof(S12ZMarginLevel), _marginLevel)} command failed!");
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
