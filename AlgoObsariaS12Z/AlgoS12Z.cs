/*
 * Describes one S12Z device (S912ZVMC12-KH) as a programmer driver and assembles the operations
 * that drive it. The constructor fixes device identity, sizes, register tables and the flash
 * driver image. Init must then run to build the shared S12ZParms and S12ZData objects, the power,
 * pre-region, margin, erase and post-region operations and the four memory regions, and, when an
 * FPGA API is present, to load and handshake the MicroBlaze bytecode. ConstructOperationQueue
 * later orders those prepared operations into a queue for a process or slim-load flow.
 * CollectDeviceInfo reports the values gathered in S12ZData and then clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoBdmDesignObsariaS12Z;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
    /// <summary>
    /// DoEmptySocketTest, ConstructOperationQueue and CollectDeviceInfo all use objects that Init
    /// creates (PowerUp, S12ZParms, PreRegionOperationsSet2, S12ZData), so Init has to run before
    /// any of them.
    /// </summary>
    [Serializable]
    public class AlgoS12Z : BaseAlgo, IDriverOperationQueue
    {
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Powers the device up and asks the BDM design to reset it into BDM mode at the configured
        /// BDM frequency. It then powers the device down and returns true only when that reset
        /// reported success.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            var result = false;

            PowerUp.Run();

            ushort bdcStatus;
            // Only the success flag is used here; the value returned in bdcStatus is discarded.
            if (S12ZParms.AlgoBdmDesignS12Z.ResetToBdm(S12ZParms.BdmInitIrcFrequency, S12ZConst.BDCCSR_RESET_VALUE, 0xFD00,
                out bdcStatus))
            {
                result = true;
            }
            
            // Power-down runs after a reset that returned false as well as after one that
            // succeeded.
            PowerDown.Run();
            
            return result;
        }

        #region Class members - basic information

        /// <summary>
        /// Init copies this into S12ZParms.BdmInitIrcFrequency, and DoEmptySocketTest passes that
        /// value to ResetToBdm.
        /// </summary>
        public uint BdmFrequency { get; set; }

        public FlashDriver FlashDriver { get; set; }

        /// <summary>
        /// Each entry is an address, a value and a third byte. Init passes the whole array on
        /// through S12ZParms.
        /// </summary>
        public Register[] RegisterSettings { get; set; }

        /// <summary>
        /// AlgoS12ZCheckRegisters reads each entry as address, expected value and mask, and checks
        /// them in array order after the region operations.
        /// </summary>
        public Register[] RegisterCheckings { get; set; }

        /// <summary>
        /// Derived once in the constructor as 0x1000000 minus FlashSize, so the flash ends at
        /// 0xFFFFFF. For example, 0x1000000 - 131072 (0x20000) = 0xFE0000. A later change to
        /// FlashSize does not recompute it.
        /// </summary>
        public uint FlashStartAddress { get; set; }

        /// <summary>
        /// Besides sizing the regions, Init passes this to S12ZParms, where the erase step's blank
        /// check derives its P-Flash phrase count from it.
        /// </summary>
        [Configurable("Flash Size", ConfigurationAccess.RW)]
        public uint FlashSize { get; set; }

        /// <summary>
        /// Given to the FlashDriver in the constructor and to the EEPROM region in Init.
        /// </summary>
        [Configurable("EEPROM Size", ConfigurationAccess.RW)]
        public uint EepromSize { get; set; }

        #endregion

        #region Class members - memory regions

        [MemoryRegion("S12Z")]
        public MemoryRegionV4 Flash { get; set; }

        /// <summary>
        /// Covers only the last P-Flash sector, which holds the Flash Configuration Field described
        /// in FootNotes; Init splits it off from Flash.
        /// </summary>
        [MemoryRegion("S12Z")]
        public MemoryRegionV4 FlashWithConfigField { get; set; }

        [MemoryRegion("S12Z")]
        public MemoryRegionV4 EEPROM { get; set; }

        /// <summary>
        /// Modelled as the Program Once Field; Init gives it the IsDataAlgoBound property.
        /// </summary>
        [MemoryRegion("S12Z")]
        public MemoryRegionV4 IFR { get; set; }


        #endregion

        #region Class members - features

        /// <summary>
        /// Disable keeps a single verify pass. Any other value makes ConstructOperationQueue verify
        /// once at each field margin level and then restore the normal read margin.
        /// </summary>
        [ProcessAttributes("Margin Verify:",
            "Select this option to verify the PFlash content at tight field margin levels.",
            typeof(S12ZAlgoFeatureSelection))]
        public S12ZAlgoFeatureSelection MarginVerifySelection { get; set; }

        #endregion

        #region Static class members

        /// <summary>
        /// Byte image handed to the FlashDriver in the constructor. As a field initialiser it is
        /// assigned before the constructor body runs, so it is already set when used there.
        /// </summary>
        private readonly byte[] _flashDriverAppForS12Z =
        {
            0x02, 0xF0, 0x03, 0x86, 0x80, 0x00, 0x1C, 0x75, 0x03, 0x82, 0xC7, 0x03, 0x8C, 0x1C, 0xE7, 0x03, 
            0x90, 0x1C, 0xE7, 0x03, 0x91, 0x1C, 0xE7, 0x03, 0x92, 0x1C, 0xE7, 0x03, 0x93, 0x1C, 0xE7, 0x03, 
            0x94, 0x1C, 0xE7, 0x03, 0x95, 0x1C, 0xE7, 0x03, 0x96, 0x1C, 0xE7, 0x03, 0x97, 0xED, 0xF0, 0x03, 
            0x86, 0x67, 0x78, 0x80, 0x78, 0x26, 0xFF, 0xCB, 0x02, 0xF0, 0x03, 0x86, 0x80, 0x00, 0x00, 0x00
        };

        #endregion

        #region Class constructor

        public AlgoS12Z()
        {
            // General device and algorithm information, used for driver management and identification
            FamilyFlag = DriverFamilyFlag.S12Z;
            ReleaseStatus = DriverReleaseStatus.Design;
            Manufacturer = ManufacturerList.Obsaria;
            Name = "OBSARIA S12Z support";
            DriverFeature = "FLASH,EEPROM,IFR";
            Keywords = "S12Z";

            // Device-specific item
            DeviceId = 0x00821C; // Mask set, ram base, flash base
            MemorySize = "128kByte";
            DevicePackage = "LQFP64";
            AdapterListString = "140136";
            DeviceMenuName = "S912ZVMC12-KH";
            PartNamesString = "S912ZVMC12-KH";
            // FlashSize has to be set before FlashStartAddress is derived from it, and EepromSize
            // before the FlashDriver below is built.
            FlashSize = 131072;
            EepromSize = 512;

            // Algorithm configuration items
            AlgoTypeVersion = 1;
            Version = 000;
            AlgoFlavor = 000;
            BdmFrequency = 1000000; // 1 MHz - lowest frequency the Blast4 algo can achieve
            PageSize = 0x200; // Size of a PFlash sector
            FlashStartAddress = 0x1000000 - FlashSize; // Start address of P-Flash memory
            
            // Register configs to be set after reset to BDM mode
            RegisterSettings = new Register[]
            {
                new Register(0x06CC, 0x40, 0x00),
                new Register(0x0209, 0x00, 0x00),
                new Register(0x06C6, 0x00, 0x00),
                new Register(0x0380, 0x18, 0x00),
                new Register(0x0384, 0x00, 0x00),
                new Register(0x0386, 0x30, 0x00),
                new Register(0x0388, 0xFF, 0x00),
                new Register(0x0389, 0x8F, 0x00),
                new Register(0x0037, 0x6B, 0x00),
                new Register(0x0208, 0x80, 0x00)
            };

            // Register checkings used in Pre-Run
            RegisterCheckings = new Register[]
            {
                new Register(0x06C3, 0x60, 0x0B),
                new Register(0x06C7, 0x08, 0x08),
                new Register(0x06C9, 0x80, 0x80),
                new Register(0x0386, 0x80, 0xBB),
                new Register(0x0387, 0x00, 0x03),
                new Register(0x03C0, 0x01, 0x01)
            };

            // Built after EepromSize is set, so the driver receives 512. Init hands this same
            // property value on through S12ZParms.
            FlashDriver = new FlashDriver(_flashDriverAppForS12Z, 0x1100, EepromSize);
            // Reads the current DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must stay
            // after their assignments.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            PinResourceFilter = new[] { "EX9", "EX10" };
            IoVoltageLevels = VoltageLevels.Voltage_3V3_0V0;
            
            // With the VerifyAnyway default, ConstructOperationQueue adds no erase or program
            // step. The blank-check/erase choice below only matters inside the erase operation,
            // which is queued only for Reprogram.
            JobProcessEnum = JobProgVerifyProcess.VerifyAnyway;
            JobBceProcessEnum = JobBceProcess.BlankcheckAndEraseIfNecessary;
            MarginVerifySelection = S12ZAlgoFeatureSelection.Disable;

            // The format of the algorithm version string is MS_C_VXX, where:
            // MS is the mask set identifier (upper case)
            // C indicates a candidate revision starting at 1
            // VXX is the algorithm version, starting at V00
            AlgoVersioning = new AlgoVersioning("MB_3_V03");
            
            AlgoPerformance = new AlgoPerformance();

            // The configuration field layout given here starts at 0xFFFE00, the same address where
            // Init begins the FlashWithConfigField region.
            FootNotes =
                @"OBSARIA S12Z MCU family support.
    
The P-Flash memory contains a 16-byte Flash Configuration Field:
0xFFFE00 - 0xFFFE07: Backdoor Comparison key.
0xFFFE08 - 0xFFFE09: Protection Override Comparison Key.
0xFFFE0A - 0xFFFE0B: Reserved - should be programmed to 0xFF.
0xFFFE0C: P-Flash Protection byte.
0xFFFE0D: EEPROM Protection byte.
0xFFFE0E: Flash Nonvolatile option byte.
0xFFFE0F: Flash Security byte.
       Bit#7-6: Backdoor Key Security Enable. 
                00b - Backdoor key access disabled
                01b - Backdoor key access disabled (preferred to disable backdoor key access)
                10b - Backdoor key access enabled
                11b - Backdoor key access disabled (default)
       Bit#5-2: Reserved - should be set to 1s
       Bit#1-0: Flash Security
                00b - MCU security status is secure
                01b - MCU security status is secure (preferred)
                10b - MCU security status is unsecure (default factory state)
                11b - MCU security status is secure

Continuity test: 
  The programmer carries out a functional test. 
  Please ensure that the device is positioned correctly in the socket.
    ";
        }

        #endregion

        #region Class members - device data

        /// <summary>
        /// Built in Init and passed to every operation and region it creates there.
        /// </summary>
        public S12ZParms S12ZParms { get; set; }

        /// <summary>
        /// Created and linked to this driver in Init; CollectDeviceInfo reads it and then resets
        /// it.
        /// </summary>
        public AlgoS12ZData S12ZData { get; set; }

        #endregion

        #region IDriver member functions

        /// <summary>
        ///     Initialization of the Algo class
        /// </summary>
        public override void Init()
        {
            // ################################################################################################
            // Adapter and chip system configuration items (as defined in AlgoPhyDatabase)
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // ################################################################################################
            // All parameters used in the process functions
            S12ZParms = new S12ZParms
            {
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                JobBceProcess = Convert.ToInt32(JobBceProcessEnum),
                IsDebug = false,

                BdmInitIrcFrequency = BdmFrequency,
                FlashDriver = FlashDriver,
                RegisterSettings = RegisterSettings,
                RegisterCheckings = RegisterCheckings,
                
                FlashStartAddress = FlashStartAddress,
                FlashPageSize = (uint)PageSize,
                FlashSize = FlashSize,
                EepromSize = EepromSize,
                
                AlgoBdmDesignS12Z = new AlgoBdmDesignS12Z(FpgaApi),

                AlgoRef = this,

                EraseTimeout = 20000,
                ProgramTimeout = 15000
            };

            // Built after S12ZParms and linked back to this driver. Its Init also clears the
            // stored values, so nothing from an earlier instance carries over.
            S12ZData = new AlgoS12ZData();
            S12ZData.Init(this);

            // ################################################################################################
            // Low level commands to setup PowerUp and PowerDown of the device
            PowerUp = new AlgoS12ZPowerUpOperation(FpgaApi);
            PowerDown = new AlgoS12ZPowerDownOperation(FpgaApi);
            
            // ################################################################################################
            // High level algorithm control commands to initialize FPGA and device
            PreRegionOperations.Add(new AlgoS12ZSetupMicroBlaze(FpgaApi, S12ZParms));
            // Pre-region steps run in the order added: MicroBlaze setup, BDM initialisation, then
            // the ID check, which shares S12ZData with the BDM step.
            PreRegionOperations.Add(new AlgoS12ZInitializeBdm(FpgaApi, S12ZParms, S12ZData));
            PreRegionOperations.Add(new AlgoS12ZIdCheck(FpgaApi, S12ZParms, S12ZData));
            
            // High level algorithm control commands to set margin levels
            PreRegionOperationsSet2.Add(new AlgoS12ZSetReadMargin(FpgaApi, S12ZParms, S12ZMarginLevel.Normal));
            // ConstructOperationQueue picks these by index, so the add order must stay as it is:
            // index 0 is Normal, index 1 is FieldMargin0 and index 2 is FieldMargin1.
            PreRegionOperationsSet2.Add(new AlgoS12ZSetReadMargin(FpgaApi, S12ZParms, S12ZMarginLevel.FieldMargin0));
            PreRegionOperationsSet2.Add(new AlgoS12ZSetReadMargin(FpgaApi, S12ZParms, S12ZMarginLevel.FieldMargin1));

            // High level algorithm control commands for Chip Erase
            EraseOperation = new AlgoS12ZEraseNvm(FpgaApi, S12ZParms, S12ZData);

            // ################################################################################################
            // Memory region modeling 
            IDictionary<string, string> morePropertiesForFlash = new Dictionary<string, string>();
            // Only the IFR region gets IsDataAlgoBound. The empty flash dictionary above is shared
            // by the EEPROM, P-Flash and config-field regions.
            IDictionary<string, string> morePropertiesForIfr = new Dictionary<string, string>
            {
                { "IsDataAlgoBound", "true" }
            };
            
            EEPROM = new AlgoS12ZNvm("EEPROM", S12ZConst.S12Z_EEPROM_START_ADDRESS, EepromSize, S12ZConst.S12Z_EEPROM_SECTOR_SIZE, S12ZConst.S12Z_FLASH_BLANK_BYTE, morePropertiesForFlash, FpgaApi, S12ZParms);
            // With the default sizes this region starts at 0xFE0000 and spans 131072 - 512 =
            // 130560 (0x1FE00) bytes, ending at 0xFFFDFF. That leaves the last PageSize sector to
            // the next region.
            Flash = new AlgoS12ZNvm("P-Flash", FlashStartAddress, FlashSize - PageSize, PageSize, S12ZConst.S12Z_FLASH_BLANK_BYTE, morePropertiesForFlash, FpgaApi, S12ZParms);
            // Starts at 0xFE0000 + 0x20000 - 0x200 = 0xFFFE00 and covers exactly one 0x200-byte
            // sector, the one holding the configuration field.
            FlashWithConfigField = new AlgoS12ZNvmWithConfigField("P-Flash with Config Field", FlashStartAddress + FlashSize - PageSize, PageSize, PageSize, S12ZConst.S12Z_FLASH_BLANK_BYTE, morePropertiesForFlash, FpgaApi, S12ZParms);
            IFR = new AlgoS12ZPgmIfr("Program Once Field", S12ZConst.S12Z_IFR_START_ADDRESS, S12ZConst.S12Z_IFR_SIZE, S12ZConst.S12Z_FLASH_PHRASE_SIZE, S12ZConst.S12Z_FLASH_BLANK_BYTE, morePropertiesForIfr, FpgaApi, S12ZParms);

            MemoryRegions.Add(EEPROM);
            MemoryRegions.Add(Flash);
            MemoryRegions.Add(FlashWithConfigField);
            MemoryRegions.Add(IFR);
            
            // ################################################################################################
            // High level algorithm post region commands
            PostRegionOperations.Add(new AlgoS12ZCheckRegisters(FpgaApi, S12ZParms));

            // ################################################################################################
            // Loading the FPGA Bytecode with the MicroBlazeHandler
            if (FpgaApi == null) 
                return;
            
            // Reached only when FpgaApi is not null. All operations and regions above are still
            // built without it. The handshake is attempted only after the bytecode has been
            // loaded.
            MicroBlazeHandler.LoadByteCode(S12ZParms.AlgoBdmDesignS12Z, FpgaApi);
            S12ZParms.AlgoBdmDesignS12Z.HandshakeWithMbCodeAtStartup();
        }

        /// <summary>
        /// Builds the run queue from the operations made in Init, and enabled pre-region operations
        /// always come first. For example, a Process flow with Reprogram, margin verify on and
        /// regions [0, 1] gives: pre-region steps, erase, RegionProcess, FieldMargin0,
        /// RegionVerify, FieldMargin1, RegionVerify, Normal, then enabled post-region steps. A
        /// Slimload flow adds one RegionRead, and any other flow type yields only the pre-region
        /// steps.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var ops = new Queue<DriverOperation>();

            foreach (var o in PreRegionOperations)
            {
                if (o.Enabled)
                {
                    ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, o));
                }
            }

            if (type == ExecutionFlowType.Process)
            {

                if (JobProcessEnum == JobProgVerifyProcess.Reprogram)
                {
                    // The erase step is queued for Reprogram even when the region list is null or
                    // empty.
                    ops.Enqueue(new DriverOperation(DriverOperationType.PreRegionProcess, EraseOperation));

                    // Skip verification if no regions are enabled
                    if ((enabledRegions != null) && (enabledRegions.Length > 0))
                    {
                        ops.Enqueue(new DriverOperation(DriverOperationType.RegionProcess, null, enabledRegions));
                        // The margin passes reuse PreRegionOperationsSet2 by index and end with
                        // index 0, so later reads run at the normal margin again.
                        if (MarginVerifySelection == S12ZAlgoFeatureSelection.Disable)
                        {
                            ops.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                        }
                        else
                        {
                            ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperationsSet2[1]));
                            ops.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                            ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperationsSet2[2]));
                            ops.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                            ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperationsSet2[0]));
                        }
                    }

                }      // end of if reprogram

                // VerifyAnyway verifies without erasing or programming. Any other JobProcessEnum
                // value queues no region work, only the pre-region and post-region steps.
                if (JobProcessEnum == JobProgVerifyProcess.VerifyAnyway)
                {

                    // Skip verification if no regions are enabled
                    if ((enabledRegions != null) && (enabledRegions.Length > 0))
                    {
                        if (MarginVerifySelection == S12ZAlgoFeatureSelection.Disable)
                        {
                            ops.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                        }
                        else
                        {
                            ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperationsSet2[1]));
                            ops.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                            ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperationsSet2[2]));
                            ops.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                            ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperationsSet2[0]));
                        }
                    }
                }      // end of if VerifyAnyway

                // Post-region operations, such as the register check, are queued only for the
                // Process flow, and they use the PreRegion operation type.
                foreach (var o in PostRegionOperations)
                {
                    if (o.Enabled)
                    {
                        ops.Enqueue(new DriverOperation(DriverOperationType.PreRegion, o));
                    }
                }
            }    // end of if ExecutionFlowType.Process

            if (type == ExecutionFlowType.Slimload)
            {
                if ((enabledRegions != null) && (enabledRegions.Length > 0))
                {
                    ops.Enqueue(new DriverOperation(DriverOperationType.RegionRead, null, enabledRegions));
                }
                else
                {
                    // A Slimload request with a null or empty region list raises an error instead
                    // of returning a queue with no read.
                    throw new ViperException(ErrorCodes.UnknownError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            return ops;
        }
        
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Hands all four operation lists to the base-class check and returns its result.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }
        
        public override string Put(string cmd)
        {
            AlgoPhy.FpgaDesign.Logger.Info("DUT{0}: AlgoS12Z --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            var r = "unknown command";

            // Only these two commands are acknowledged; apart from the log line the call changes
            // nothing.
            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
            {
                r = "ok";
            }

            return r;
        }

        #endregion

        /// <summary>
        /// Returns the values in S12ZData as JSON and leaves out any that are still zero; hex is
        /// uppercase and unpadded. For example, a PartId of 0x1C0 with no trim value gives
        /// {"testPoints":2,"driverDeviceInfo":{"PARTID":"0x1C0"},"firmwareDeviceInfo":null}.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            IDictionary<string, string> driverDeviceInfo = new Dictionary<string, string>();
            Dictionary<string, string> firmwareDeviceInfo = null;

            if (S12ZData.PartId != 0)
                driverDeviceInfo.Add("PARTID", "0x" + S12ZData.PartId.ToString("X"));
            if (S12ZData.IrcTrimValue != 0)
                driverDeviceInfo.Add("CPMUIRCTRIM", "0x" + S12ZData.IrcTrimValue.ToString("X"));

            var deviceInfo = JsonConvert.SerializeObject(new { testPoints = 2, driverDeviceInfo, firmwareDeviceInfo });
            // Clearing after serialising means a second call with no new values in between reports
            // an empty driverDeviceInfo.
            S12ZData.Reset();
            return deviceInfo;
        }

    }
}
