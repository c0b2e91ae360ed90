/*
 * Flash programming, verifying and reading run through three operations that share one S12ZParms
 * and its BDM design object. Each needs BeginRange first, because that call stores the region used
 * for later length math and works out the start address. Program and verify are split in two:
 * BeginWrite starts a DMA and EndWrite waits for it through MbWaitDma, throwing if it reports
 * Fail. Read does a single blocking DMA read into the slice's buffer. None of the operations moves
 * its start address forward between calls, so each transfer begins where the last BeginRange
 * pointed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
    /// <summary>
    /// Flash region whose slice count is the region size divided by the slice size; a size that is
    /// not a whole multiple loses the remainder. It registers program, read and verify operations
    /// that share the same parameters.
    /// </summary>
    public class AlgoS12ZNvm : MemoryRegionV4
    {
        /// <summary>
        /// A sliceSizeBytes of zero throws DivideByZeroException in the slice-count division before
        /// any operation is added. All three operations get the same api and parameters instances,
        /// so a change to S12ZParms is seen by each of them.
        /// </summary>
        public AlgoS12ZNvm(string name, long memoryMapOffset, long regionSize, long sliceSizeBytes, byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, S12ZParms parameters)
            : base(name, regionSize / sliceSizeBytes, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            // Each operation keeps sliceSizeBytes as SliceSize, but the transfer lengths below
            // come from the SliceSizeBytes of the region passed to BeginRange.
            Operations.Add(new AlgoS12ZWriteFlash(api, parameters, sliceSizeBytes));
            Operations.Add(new AlgoS12ZReadFlash(api, parameters, sliceSizeBytes));
            Operations.Add(new AlgoS12ZVerifyFlash(api, parameters, sliceSizeBytes));
        }

        /// <summary>
        /// Programs slices through a DMA in two steps. BeginRange picks the address and the flash
        /// command, BeginWrite starts the transfer, and EndWrite blocks until it finishes, throwing
        /// ProgramFail on failure. It is the only operation here whose ModifiesDevice is true.
        /// </summary>
        [Serializable]
        public class AlgoS12ZWriteFlash : IConsumeDataV3
        {
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            /// <summary>
            /// Set only in BeginRange. A second BeginWrite in the same range without a new
            /// BeginRange programs the same start address again.
            /// </summary>
            private uint _startAddress;
            private uint _inputDataLen;
            private byte _flashCmd; // P-Flash: PROGRAM_FLASH, EEPROM: PROGRAM_EE
            public long SliceSize { get; set; }

            private bool _enabled = true;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            /// <summary>
            /// Null until BeginRange runs, so calling BeginWrite first throws
            /// NullReferenceException.
            /// </summary>
            IMemoryRegion _currentRegion;

            public AlgoS12ZWriteFlash(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
            }

            /// <summary>
            /// Along with the address and length, the transfer gets the program timeout, the
            /// command chosen in BeginRange and the flash driver's data buffer address and length
            /// from S12ZParms.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // The length is slice count times slice size cast to uint. For example, 4 slices
                // of 0x200 bytes gives 0x800.
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine("DUT{0}: Entering BeginWrite (Program): start addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);

                // The return value is not checked; a failed start surfaces only through MbWaitDma
                // in EndWrite.
                _parms.AlgoBdmDesignS12Z.StartWriteFlashDma(_startAddress, _inputDataLen, _parms.ProgramTimeout, _flashCmd, _parms.FlashDriver.DataBufferAddress, _parms.FlashDriver.DataBufferLength);

                S12ZHelper.WriteDebugLine("DUT{0}: Leaving BeginWrite (Program): start addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);
            }

            /// <summary>
            /// Must follow the BeginWrite that started the DMA, because MbWaitDma waits for
            /// whatever transfer is pending. On success it only writes debug lines.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                S12ZHelper.WriteDebugLine("DUT{0}: Entering EndWrite (Program) addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);
                MbApiResponse response = _parms.AlgoBdmDesignS12Z.MbWaitDma();
                if (response.Fail)
                {
                    // The reported end address uses slice.Length, while the transfer used
                    // _inputDataLen; the two agree only if Length equals slices times slice size.
                    throw new ViperException(ErrorCodes.ProgramFail, string.Format("DUT {0}: Program Flash failed in address range 0x{1:X}-0x{2:X}. {3}", _parms.DutId, _startAddress, _startAddress + slice.Length - 1, response.ResponseString));
                }
                S12ZHelper.WriteDebugLine("DUT{0}: Leaving EndWrite (Program) addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // The target address adds the region's MemoryMapOffset, as the read path does; the
                // DMA call receives this address as given.
                _startAddress = (uint)(startSliceIndex * region.SliceSizeBytes + region.MemoryMapOffset);
                // Addresses below FlashStartAddress take the data-flash command and all others the
                // program-flash command, so one region must not straddle that boundary.
                if (_startAddress < _parms.FlashStartAddress)
                {
                    // Strict less-than: with a FlashStartAddress of 0x800000, a start of 0x400000
                    // takes PROGRAM_EE, while 0x800000 itself takes PROGRAM_FLASH.
                    _flashCmd = S12ZConst.PROGRAM_EE;
                }
                else
                {
                    _flashCmd = S12ZConst.PROGRAM_FLASH;
                }
           }

            /// <summary>
            /// The range CRC is ignored, since all checking happens in the EndWrite calls.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }

            /// <summary>
            /// Returns false and adds nothing to errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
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
                get { return "Program"; }
            }

            public bool ModifiesDevice
            {
                get { return true; }
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg) { return null; }

            public string Put(string cmd) { return null; }
        }

        /// <summary>
        /// Compares device memory against data through a DMA, with the same call order as
        /// programming: BeginRange, then BeginWrite, then EndWrite. Unlike programming, it passes
        /// no command, timeout or driver buffer, and failure raises VerifyError.
        /// </summary>
        [Serializable]
        public class AlgoS12ZVerifyFlash : IConsumeDataV3
        {
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            IMemoryRegion _currentRegion;
            private uint _startAddress;
            private uint _inputDataLen;
            public long SliceSize { get; set; }

            private bool _enabled = true;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            public AlgoS12ZVerifyFlash(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
            }

            public void BeginWrite(IMultiSlice slice)
            {
                // Same length rule as programming: 4 slices of 0x200 bytes verify 0x800 bytes.
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine("DUT{0}: Entering BeginWrite Verify): addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);
                // The return value is not checked, so a failed start shows up only through
                // MbWaitDma in EndWrite.
                _parms.AlgoBdmDesignS12Z.StartVerifyMemoryDma(_startAddress, _inputDataLen);
                S12ZHelper.WriteDebugLine("DUT{0}: Leaving BeginWrite (Verify): addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);
            }

            public void EndWrite(IMultiSlice slice)
            {
                S12ZHelper.WriteDebugLine("DUT{0}: Entering EndWrite (Verify): addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);
                MbApiResponse response = _parms.AlgoBdmDesignS12Z.MbWaitDma();
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyError, string.Format("DUT {0}: Verify Flash failed in address range 0x{1:X}-0x{2:X}. {3}", _parms.DutId, _startAddress, _startAddress + slice.Length - 1, response.ResponseString));
                }
                S12ZHelper.WriteDebugLine("DUT{0}: Leaving EndWrite (Verify): addr {1:X}, length {2:X}", _parms.DutId, _startAddress, _inputDataLen);
            }

            /// <summary>
            /// The address is the same as programming would compute for the same slice index, so a
            /// verify pass after program covers the same bytes.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // As in programming, the address adds MemoryMapOffset.
                _startAddress = (uint)(startSliceIndex * region.SliceSizeBytes + region.MemoryMapOffset);
            }

            /// <summary>
            /// The CRC argument is ignored, as in the program operation.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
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
                get { return "Verify"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg) { return null; }

            public string Put(string cmd) { return null; }
        }

        /// <summary>
        /// Reads slices straight into the slice's Data buffer with one blocking DMA call per Read.
        /// A non-zero return throws ReadFail. There is no second wait step as in program and
        /// verify.
        /// </summary>
        [Serializable]
        public class AlgoS12ZReadFlash : IProduceDataV3
        {
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            IMemoryRegion _currentRegion;
            /// <summary>
            /// Byte offset of the range within the region, before the map offset is added.
            /// </summary>
            private uint _startOffset;
            private uint _readStartAddress;

            public long SliceSize { get; set; }
            public void EndRange()
            {
            }
            private bool _enabled = true;
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


            public AlgoS12ZReadFlash(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
            }

            /// <summary>
            /// Example: BeginRange with startSliceIndex 3, region slice size 0x200 and
            /// MemoryMapOffset 0x700000 gives 0x700600. A Read of 2 slices then reads 0x400 bytes,
            /// and a failure reports 0x700600-0x7009FF.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                // If the slice count is 0, dataLen is 0; the error message would then show an end
                // address one below the start, wrapping at zero.
                uint dataLen = (uint)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine("DUT{0}: Entering Read: addr {1:X}, length {2:X}", _parms.DutId, _readStartAddress, dataLen);

                if (_parms.AlgoBdmDesignS12Z.ReadMemoryDma(_readStartAddress, dataLen, dataSlice.Data) != 0)
                {
                    throw new ViperException(ErrorCodes.ReadFail, string.Format("DUT {0}: Failed reading in address range 0x{1:X}-0x{2:X}.", _parms.DutId, _readStartAddress, _readStartAddress + dataLen - 1));
                }
                S12ZHelper.WriteDebugLine("DUT{0}: Leaving Read: addr {1:X}, length {2:X}", _parms.DutId, _readStartAddress, dataLen);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Cast to uint before the offset is added, so the index product wraps on its own
                // if it exceeds 32 bits.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                // As in program and verify, the read address adds the region's map offset; it is
                // truncated to uint, so offsets above 32 bits wrap.
                _readStartAddress = _startOffset + (uint)_currentRegion.MemoryMapOffset;
            }

            /// <summary>
            /// Does nothing with the CRC, and reading needs no cleanup.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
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
                get { return "Read"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg) { return null; }

            public string Put(string cmd) { return null; }
        }
    }
}
