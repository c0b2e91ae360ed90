/*
 * Chip blank check and erase step, which the driver queues only for a Reprogram job. Its behaviour
 * follows the integer S12ZParms.JobBceProcess. Values 2 and 3 blank-check and fail if anything is
 * not blank; 4 blank-checks and erases all blocks only when something is not blank; any other
 * value does nothing. Every flash command runs through the BDM design's ExecuteCCOB. A Fail
 * response throws. Nonzero bits under FSTAT_MGSTAT_MASK in the returned status count as "not
 * blank" in a check and as failure after the erase.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using AlgoPhy;
using AlgoFoundation;
using AlgoBase;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
    /// <summary>
    ///     Algo Chip Erase
    /// </summary>
    [Serializable]
    public class AlgoS12ZEraseNvm : IRun
    {
        private IAlgoFpgaApi _fpgaApi;
        private S12ZParms _parms;
        private AlgoS12ZData _deviceData;

        public AlgoS12ZEraseNvm(IAlgoFpgaApi fpgaApi, S12ZParms parms, AlgoS12ZData deviceData)
        {
            _fpgaApi = fpgaApi;
            _parms = parms;
            _deviceData = deviceData;
        }

        #region IRun interface members

        public bool Optional{ get { return false; } }
        private bool _enabled = true;
        public bool Enabled{ get { return _enabled; } set { _enabled = value; }}
        public string Name{ get { return "Chip Blank Check and Erase"; } }
        public bool ModifiesDevice{ get { return false; } }
        public bool RunSerial{ get { return false; }}

        /// <summary>
        ///     Run Algo Process
        /// </summary>
        public void Run()
        {
            var isBlank = true;

            if (_parms.JobBceProcess == 2 || _parms.JobBceProcess == 3 || _parms.JobBceProcess == 4)
            {
                Logger.Info($"DUT {_parms.DutId}: Blank check... ");

                isBlank = Blankcheck();

                // For blankcheckonly, throw error if blank check fails
                if (_parms.JobBceProcess == 2 || _parms.JobBceProcess == 3)
                {
                    if (!isBlank)
                    {
                        throw new ViperException(ErrorCodes.EraseVerifyFailed, $"DUT {_parms.DutId}: Device not blank!");
                    }
                }

                // Values 2 and 3 end here once the check has passed; only 4 goes on to the erase
                // block below.
                if (_parms.JobBceProcess != 4)
                {
                    return;
                }
            }

            if (_parms.JobBceProcess == 4)
            {
                // A device found blank is left untouched, so the erase and the configuration-field
                // write happen only when some area was not blank.
                if (!isBlank)
                {
                    Logger.Info($"DUT {_parms.DutId}: Erase all blocks... ");

                    // Erase all
                    var response = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.ERASE_ALL_BLOCKS, S12ZConst.ERASE_ALL_BLOCKS_PRM_CNT, _parms.EraseTimeout);

                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.EraseVerifyFailed, $"DUT {_parms.DutId}: Erase All Blocks command failed!");
                    }
                    // The erase command can complete yet report errors in the MGSTAT bits of its
                    // status, so both the Fail flag and these bits are checked.
                    if ((response.ResponseValue & S12ZConst.FSTAT_MGSTAT_MASK) > 0)
                    {
                        throw new ViperException(ErrorCodes.EraseVerifyFailed, $"DUT {_parms.DutId}: MGSTAT bits set! Erase All Blocks command failed!");
                    }


                    // After the erase, one phrase at the configuration field start address is
                    // programmed with the four words given. This command uses ProgramTimeout
                    // instead of EraseTimeout.
                    if (_parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.PROGRAM_FLASH, S12ZConst.PROGRAM_FLASH_PRM_CNT, _parms.ProgramTimeout, S12ZConst.S12Z_FLASH_CONFIG_FIELD_START_ADDRESS, 0xFFFF, 0xFFFF,
                            0xFFFF, 0xFFFE).Fail)
                    {
                        throw new ViperException(ErrorCodes.EraseVerifyFailed, $"DUT {_parms.DutId}: Erase All Blocks command failed!");
                    }
                }
            }
        }

        /// <summary>
        /// Checks four areas in order: the EEPROM block, the P-Flash up to its last sector, the
        /// configuration field phrase, and the rest of the last sector. It returns false at the
        /// first area that is not blank. A command that cannot execute throws instead.
        /// </summary>
        public bool Blankcheck()
        {
            // Blank check EEPROM section
            var response = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.ERASE_VERIFY_BLOCK, S12ZConst.ERASE_VERIFY_BLOCK_PRM_CNT, _parms.EraseTimeout, S12ZConst.S12Z_EEPROM_START_ADDRESS, 0x0000, 0x0000, 0x0000, 0x0000);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.EraseVerifyFailed, $"DUT {_parms.DutId}: Execution of EEPROM blank check failed!");
            }

            if ((response.ResponseValue & S12ZConst.FSTAT_MGSTAT_MASK) > 0)
            {
                Logger.Info($"DUT {_parms.DutId}: EEPROM not blank!");
                return false;
            }

            // Blank check P-Flash section (without last sector
            var maxPhraseToCheck = (ushort)((_parms.FlashSize - S12ZConst.S12Z_FLASH_SECTOR_SIZE) / S12ZConst.S12Z_FLASH_PHRASE_SIZE + 1);

            // The phrase count starts at FlashStartAddress. It is FlashSize less one sector
            // divided by the phrase size, plus one, and the cast to ushort keeps only its low 16
            // bits.
            response = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.ERASE_VERIFY_P_SECTION, S12ZConst.ERASE_VERIFY_P_SECTION_PRM_CNT, _parms.EraseTimeout, _parms.FlashStartAddress, maxPhraseToCheck, 0, 0, 0);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.EraseVerifyFailed, $"DUT {_parms.DutId}: Execution of Flash blank check failed!");
            }

            if ((response.ResponseValue & S12ZConst.FSTAT_MGSTAT_MASK) > 0)
            {
                Logger.Info($"DUT {_parms.DutId}: P-FLASH not blank!");
                return false;
            }

            // Blank check configuration field
            if (!S12ZHelper.BlankCheckConfigFieldPhrase(_parms))
            {
                Logger.Info($"DUT {_parms.DutId}: P-FLASH Configuration Field not blank!");
                return false;
            }

            // Blank check last sector
            maxPhraseToCheck = (ushort)(S12ZConst.S12Z_FLASH_SECTOR_SIZE / S12ZConst.S12Z_FLASH_PHRASE_SIZE - 2);

            // The final sector below 0x1000000 is checked from 16 bytes past its start, matching
            // the 16-byte configuration field in the driver's footnotes. Its phrase count is the
            // sector's total less two.
            var lastSectorStartAddress = (uint)(0x1000000 - S12ZConst.S12Z_FLASH_SECTOR_SIZE + 16);

            response = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.ERASE_VERIFY_P_SECTION, S12ZConst.ERASE_VERIFY_P_SECTION_PRM_CNT, _parms.EraseTimeout, lastSectorStartAddress, maxPhraseToCheck, 0, 0, 0);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.EraseVerifyFailed, $"DUT {_parms.DutId}: Execution of Flash blank check failed!");
            }

            if ((response.ResponseValue & S12ZConst.FSTAT_MGSTAT_MASK) > 0)
            {
                Logger.Info($"DUT {_parms.DutId}: Last P-FLASH sector not blank!");
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Algorithm Validation
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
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

        /// <summary>
        /// Get Command Line Message
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Put Command Line Message
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
