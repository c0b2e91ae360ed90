/*
 * Defines an S12Z nonvolatile memory region that exposes four configuration bytes as settings and
 * registers program, read and verify operations for it. The framework calls BeginRange on an
 * operation to store the current region and start address, then calls BeginWrite and EndWrite, or
 * Read, for each multi-slice. Each operation keeps that state in its own fields between calls.
 * Programming and verifying start a DMA transfer in BeginWrite and wait for its result in
 * EndWrite, throwing ViperException on failure. Before programming, the write path erases the
 * configuration-field sector when a fixed 8-byte window of the incoming data differs from an
 * expected pattern.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using AlgoPhy;
using AlgoFoundation;
using AlgoBdmDesignObsariaS12Z;

namespace AlgoObsariaS12Z
{
    /// <summary>
    /// Exposes the security, option, EEPROM protection and P-Flash protection bytes as Advanced
    /// configurable features, next to the three flash operations that the constructor adds.
    /// </summary>
    public class AlgoS12ZNvmWithConfigField : MemoryRegionV4
    {
        [Configurable("Security Byte", ConfigurationAccess.Advanced, "Select the security settings. Default is 0xFE - unsecured.", "S12Z")]
        public ImageSpecialFeature FSecByte { get; set; }
        [Configurable("Option Byte", ConfigurationAccess.Advanced, "Select the nonvolatile settings.", "S12Z")]
        public ImageSpecialFeature FOptByte { get; set; }
        [Configurable("EEPROM Protection Byte", ConfigurationAccess.Advanced, "Select the EEPROM protection settings.", "S12Z")]
        public ImageSpecialFeature EeProtByte { get; set; }
        [Configurable("P-Flash Protection Byte", ConfigurationAccess.Advanced, "Select the P-Flash protection settings.", "S12Z")]
        public ImageSpecialFeature FlashProtByte { get; set; }

        /// <summary>
        /// Passes regionSize / sliceSizeBytes to the base as its second argument using integer
        /// division. For example, 0x20000 bytes with 0x200-byte slices gives 0x100 and any
        /// remainder is dropped, while a sliceSizeBytes of zero throws DivideByZeroException. All
        /// three operations share the same api and parameters instances.
        /// </summary>
        public AlgoS12ZNvmWithConfigField(string name, long memoryMapOffset, long regionSize, long sliceSizeBytes, byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, S12ZParms parameters)
            : base(name, regionSize / sliceSizeBytes, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            byte[] unsecuredByte = { 0xfe };
            byte[] blankByte = { 0xff };
            // The security byte starts as 0xFE and the option and protection bytes as 0xFF, placed
            // at the four consecutive addresses 0xFFFE0F down to 0xFFFE0C.
            FSecByte = new ImageSpecialFeature(unsecuredByte, 0xfffe0f, 1);
            FOptByte = new ImageSpecialFeature(blankByte, 0xfffe0e, 1);
            EeProtByte = new ImageSpecialFeature(blankByte, 0xfffe0d, 1);
            FlashProtByte = new ImageSpecialFeature(blankByte, 0xfffe0c, 1);

            // Operations are registered in the order program, read, verify, and each gets
            // sliceSizeBytes as its SliceSize.
            Operations.Add(new AlgoS12ZWriteFlashWithCfg(api, parameters, sliceSizeBytes));
            Operations.Add(new AlgoS12ZReadFlashWithCfg(api, parameters, sliceSizeBytes));
            Operations.Add(new AlgoS12ZVerifyFlashWithCfg(api, parameters, sliceSizeBytes));
        }

        /// <summary>
        /// BeginRange stores the region and the absolute start address; BeginWrite may erase the
        /// configuration sector and then starts DMA programming; EndWrite waits for that DMA and
        /// throws on failure. These calls share their state only through the fields, so for each
        /// range they must come in this order.
        /// </summary>
        [Serializable]
        public class AlgoS12ZWriteFlashWithCfg : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private uint _startAddress;
            private uint _inputDataLen;
            private IMemoryRegion _currentRegion;

            public long SliceSize { get; set; }

            public AlgoS12ZWriteFlashWithCfg(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                this.SliceSize = pageSize;
            }

            /// <summary>
            /// BeginRange must run first. Before it, _currentRegion is null and _startAddress is
            /// zero.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // The length covers every slice in the multi-slice, so 4 slices of 0x200 bytes
                // give 0x800; the product is truncated to uint.
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering BeginWrite (Program): start addr {_startAddress:X}, length {_inputDataLen:X}");

                // Bytes 8 to 15 of slice.Data are compared with seven 0xFF bytes followed by 0xFE,
                // so slice.Data must hold at least 16 bytes or Array.Copy throws. Only when they
                // differ is the sector at S12Z_FLASH_CONFIG_FIELD_START_ADDRESS erased with
                // EraseTimeout before programming starts.
                byte[] cfgBytes = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xfe };
                byte[] dataBytes = new byte[8];
                Array.Copy(slice.Data, 8, dataBytes, 0, 8);
                if (!dataBytes.SequenceEqual(cfgBytes))
                {
                    S12ZHelper.WriteDebugLine($"DUT{_parms.DutId}: Erase last sector...");
                    MbApiResponse retVal = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.ERASE_P_SECTOR, S12ZConst.ERASE_P_SECTOR_PRM_CNT, _parms.EraseTimeout, S12ZConst.S12Z_FLASH_CONFIG_FIELD_START_ADDRESS, 0x0000,
                        0x0000, 0x0000, 0x0000);
                    // A failed erase throws with the program-failure code before any programming
                    // DMA is started.
                    if (retVal.Fail)
                    {
                        throw new ViperException(ErrorCodes.FlashOper_Program_Flash_Failed,
                            $"DUT {_parms.DutId}: Erasing of last sector failed!");
                    }
                }

                // The target address has MemoryMapOffset added, as in Read.
                _parms.AlgoBdmDesignS12Z.StartWriteFlashDma(_startAddress, _inputDataLen, _parms.ProgramTimeout, S12ZConst.PROGRAM_FLASH,
                    _parms.FlashDriver.DataBufferAddress, _parms.FlashDriver.DataBufferLength);

                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving BeginWrite (Program): start addr {_startAddress:X}, length {_inputDataLen:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering EndWrite (Program) addr {_startAddress:X}, length {_inputDataLen:X}");
                // Waits for the DMA started in BeginWrite and returns its outcome.
                MbApiResponse rsp = _parms.AlgoBdmDesignS12Z.MbWaitDma();

                if (rsp.Fail)
                {
                    // The end of the reported range is _startAddress + slice.Length - 1, which
                    // uses slice.Length rather than _inputDataLen.
                    throw new ViperException(ErrorCodes.FlashOper_Program_Flash_Failed,
                        $"DUT {_parms.DutId}: Program Flash failed in address range 0x{_startAddress:X}-0x{_startAddress + slice.Length - 1:X}. {rsp.ResponseString}");
                }

                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving EndWrite (Program) addr {_startAddress:X}, length {_inputDataLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Example: start slice 1 with 0x200-byte slices at map offset 0xFE0000 gives 0xFE0200.
                // The sum is truncated to uint.
                _startAddress = (uint)(startSliceIndex * region.SliceSizeBytes + region.MemoryMapOffset);
            }

            public void EndRange(int[] rangeCrc)
            {
                // Not relevant for flash devices
            }

            private bool _enabled = true;

            /// <summary>
            /// Validate and Test return false without adding anything to errors, and Get and Put
            /// return null.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors) => false;
            public bool Optional => false;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public String Name => "Program";

            /// <summary>
            /// Only this program operation reports true here; read and verify report false.
            /// </summary>
            public bool ModifiesDevice => true;

            public virtual bool Test(Collection<DriverValidationError> errors) => false;

            public string Get(string msg) => null;

            public string Put(string cmd) => null;
        }

        /// <summary>
        /// Follows the same BeginRange, BeginWrite, EndWrite order as programming, but BeginWrite
        /// starts a verify DMA and never erases.
        /// </summary>
        [Serializable]
        public class AlgoS12ZVerifyFlashWithCfg : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private IMemoryRegion _currentRegion;
            private uint _startAddress;
            private uint _inputDataLen;

            public long SliceSize { get; set; }

            public AlgoS12ZVerifyFlashWithCfg(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                this.SliceSize = pageSize;
            }

            public void BeginWrite(IMultiSlice slice)
            {
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering BeginWrite Verify): addr {_startAddress:X}, length {_inputDataLen:X}");

                // The data to compare is not passed here; only the target address and the length
                // are.
                _parms.AlgoBdmDesignS12Z.StartVerifyMemoryDma(_startAddress, _inputDataLen);

                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving BeginWrite (Verify): addr {_startAddress:X}, length {_inputDataLen:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering EndWrite (Verify): addr {_startAddress:X}, length {_inputDataLen:X}");
                // A failed verify DMA throws with the verify error code, and the range in the
                // message uses slice.Length as in programming.
                MbApiResponse rsp = _parms.AlgoBdmDesignS12Z.MbWaitDma();

                if (rsp.Fail)
                {
                    throw new ViperException(ErrorCodes.FlashOper_Verify_Flash_Failed,
                        $"DUT {_parms.DutId}: Verify Flash failed in address range 0x{_startAddress:X}-0x{_startAddress + slice.Length - 1:X}. {rsp.ResponseString}");
                }

                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving EndWrite (Verify): addr {_startAddress:X}, length {_inputDataLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Computed as in the program operation: slice index times slice size plus
                // MemoryMapOffset, truncated to uint.
                _startAddress = (uint)(startSliceIndex * region.SliceSizeBytes + region.MemoryMapOffset);
            }

            public void EndRange(int[] rangeCrc)
            {
                // Not relevant for flash devices
            }

            private bool _enabled = true;

            public bool Validate(Collection<DriverValidationError> errors) => false;
            public bool Optional => false;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public String Name => "Verify";

            public bool ModifiesDevice => false;

            public virtual bool Test(Collection<DriverValidationError> errors) => false;

            public string Get(string msg) => null;

            public string Put(string cmd) => null;
        }

        /// <summary>
        /// BeginRange fixes the read start address, and Read then fills dataSlice.Data from the
        /// device in one call with no separate end step.
        /// </summary>
        [Serializable]
        public class AlgoS12ZReadFlashWithCfg : IProduceDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private uint _startOffset;
            private uint _readStartAddress;
            private IMemoryRegion _currentRegion;

            public long SliceSize { get; set; }

            public AlgoS12ZReadFlashWithCfg(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                this.SliceSize = pageSize;
            }

            public void Read(IMultiSlice dataSlice)
            {
                // For example, 2 slices of 0x200 bytes request 0x400 bytes, which ReadMemoryDma
                // writes directly into dataSlice.Data.
                uint reqLen = (uint)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine($"DUT{_parms.DutId}: Entering Read: addr {_readStartAddress:X}, length {reqLen:X}");

                uint retVal = _parms.AlgoBdmDesignS12Z.ReadMemoryDma(_readStartAddress, reqLen, dataSlice.Data);
                // Any nonzero return counts as failure, and the message reports the range
                // _readStartAddress to _readStartAddress + reqLen - 1.
                if (retVal != 0)
                {
                    throw new ViperException(ErrorCodes.FlashOper_Read_Flash_Failed,
                        $"DUT {_parms.DutId}: Failed reading in address range 0x{_readStartAddress:X}-0x{_readStartAddress + reqLen - 1:X}.");
                }

                S12ZHelper.WriteDebugLine($"DUT{_parms.DutId}: Leaving Read: addr {_readStartAddress:X}, length {reqLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Here the slice offset is truncated to uint first, and then the cast
                // MemoryMapOffset is added. For example, slice 3 of 0x200 bytes at offset 0xFE0000
                // gives 0x600 + 0xFE0000 = 0xFE0600.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                _readStartAddress = (uint)_currentRegion.MemoryMapOffset + _startOffset;
            }

            public void EndRange(int[] rangeCrc)
            {
                // not needed
            }

            private bool _enabled = true;

            public bool Optional => false;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public String Name => "Read";

            public bool ModifiesDevice => false;

            public bool Validate(Collection<DriverValidationError> errors) => false;

            public virtual bool Test(Collection<DriverValidationError> errors) => false;

            public string Get(string msg) => null;

            public string Put(string cmd) => null;
        }
    }
}
