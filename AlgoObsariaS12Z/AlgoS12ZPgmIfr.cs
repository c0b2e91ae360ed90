/*
 * Programs, reads and verifies a small record area through per-index ExecuteCCOB commands rather
 * than DMA. The region registers three operation objects that share one S12ZParms instance, which
 * supplies the DUT id, the timeouts and the BDM design that carries every command. The framework
 * must call BeginRange before BeginWrite or Read, because that call stores the region and the
 * start offset those methods depend on. Each operation turns the byte offset into a record index
 * with (offset % S12Z_IFR_SIZE) / S12Z_FLASH_PHRASE_SIZE. Program sends four 16-bit words with
 * PROGRAM_ONCE. Read and verify send READ_ONCE and then fetch the record from address 912.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoBdmDesignObsariaS12Z;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
    /// <summary>
    /// One-time-programmable region, accessed eight bytes per command. Each slice must be exactly 8
    /// bytes for the index arithmetic and the copies to line up.
    /// </summary>
    public class AlgoS12ZPgmIfr : MemoryRegionV4
    {
        /// <summary>
        /// The slice count is regionSize / sliceSizeBytes in integer division, so any remainder of
        /// regionSize is dropped. A sliceSizeBytes of zero throws DivideByZeroException.
        /// </summary>
        public AlgoS12ZPgmIfr(string name, long memoryMapOffset, long regionSize, long sliceSizeBytes, byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, S12ZParms parameters)
            :base(name, regionSize / sliceSizeBytes, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            // The constructor only builds the three operations, each with the same api and
            // parameters. Region and start slice reach them later through BeginRange.
            Operations.Add(new AlgoS12ZWriteProgramIfr(api, parameters, sliceSizeBytes));
            Operations.Add(new AlgoS12ZReadProgramIfr(api, parameters, sliceSizeBytes));
            Operations.Add(new AlgoS12ZVerifyProgramIfr(api, parameters, sliceSizeBytes));
        }

        /// <summary>
        /// Programs each 8-byte slice with its own command inside BeginWrite. Because of this,
        /// EndWrite has nothing to wait for.
        /// </summary>
        [Serializable]
        public class AlgoS12ZWriteProgramIfr : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            /// <summary>
            /// This S12ZParms object is the same one handed to the read and verify operations, so
            /// they all use the same DUT id, timeouts and BDM design.
            /// </summary>
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            /// <summary>
            /// Byte offset of the range start inside the region. Unlike in the read operation,
            /// MemoryMapOffset is not added.
            /// </summary>
            private uint _startOffset;
            /// <summary>
            /// This length is only written to the debug log. The loop counts slices instead.
            /// </summary>
            private uint _inputDataLen;
            private IMemoryRegion _currentRegion;

            /// <summary>
            /// This is set from pageSize, but the length calculations use
            /// _currentRegion.SliceSizeBytes.
            /// </summary>
            public long SliceSize { get; set; }

            public AlgoS12ZWriteProgramIfr(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                this.SliceSize = pageSize;
            }

            /// <summary>
            /// If BeginRange has not run, _currentRegion is null and the first line throws
            /// NullReferenceException.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // Example: 3 slices of 8 bytes give 0x18.
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering BeginWrite (ProgramIfr): start addr {_startOffset:X}, length {_inputDataLen:X}");
                // Example: offset 24 gives index 3 and offset 72 gives index 1. Only the offset
                // modulo 64 counts, so the index range is 0 to 7.
                uint globAddr = (_startOffset % S12ZConst.S12Z_IFR_SIZE) / S12ZConst.S12Z_FLASH_PHRASE_SIZE;
                // The buffer is reused for every record. Array.Copy overwrites all 8 bytes each
                // time, so no old data carries over.
                byte[] dataBytes = new byte[8];
                uint offset = 0;
                for (uint i = 0; i < slice.NumberOfSlices; i++)
                {
                    // Reads 8 bytes per slice. A buffer shorter than NumberOfSlices × 8 makes
                    // Array.Copy throw.
                    Array.Copy(slice.Data, offset, dataBytes, 0, 8);
                    // Bytes are packed big-endian in pairs. Example: 0x12, 0x34 becomes 0x1234.
                    uint data0 = ((uint)dataBytes[0] << 8) + dataBytes[1];
                    uint data1 = ((uint)dataBytes[2] << 8) + dataBytes[3];
                    uint data2 = ((uint)dataBytes[4] << 8) + dataBytes[5];
                    uint data3 = ((uint)dataBytes[6] << 8) + dataBytes[7];
                    // Each packed word is at most 0xFFFF, so the ushort casts lose nothing. The
                    // program timeout bounds each command.
                    MbApiResponse retVal = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.PROGRAM_ONCE, S12ZConst.PROGRAM_ONCE_PRM_CNT, _parms.ProgramTimeout, globAddr + i,
                        (ushort)data0, (ushort)data1, (ushort)data2, (ushort)data3);
                    // A failure stops at the first bad index. Indices written before it stay
                    // programmed, because this area cannot be erased.
                    if (retVal.Fail)
                    {
                        throw new ViperException(ErrorCodes.FlashOper_Program_Flash_Failed,
                            $"DUT {_parms.DutId}: Program Once command failed at index={globAddr + i}.");
                    }
                    // Slice data is treated as back-to-back 8-byte records, matching the index
                    // that increases by one per slice.
                    offset += 8;
                }
                
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving BeginWrite (Program): start addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            /// <summary>
            /// All commands have already finished inside BeginWrite, so this method only logs.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: EndWrite (Program) addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Example: start slice 5 with 8-byte slices gives offset 40, which BeginWrite
                // turns into index 5.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            }

            public void EndRange(int[] rangeCrc)
            {
                // Not relevant for flash devices
            }

            /// <summary>
            /// Operations start enabled. The framework can switch them off through Enabled.
            /// </summary>
            private bool _enabled = true;

            /// <summary>
            /// Validate and Test add no errors and return false.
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
            /// Reported as modifying the device because records are written.
            /// </summary>
            public bool ModifiesDevice => true;

            public virtual bool Test(Collection<DriverValidationError> errors) => false;

            /// <summary>
            /// Get and Put have no behavior and return null.
            /// </summary>
            public string Get(string msg) => null;

            public string Put(string cmd) => null;
        }

        /// <summary>
        /// Verifies by reading each 8-byte record back and comparing it with the slice. No DMA is
        /// used here.
        /// </summary>
        [Serializable]
        public class AlgoS12ZVerifyProgramIfr : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private IMemoryRegion _currentRegion;
            private uint _startOffset;
            private uint _inputDataLen;

            public long SliceSize { get; set; }

            public AlgoS12ZVerifyProgramIfr(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                this.SliceSize = pageSize;
            }

            /// <summary>
            /// The comparison runs synchronously here, so a mismatch is thrown from BeginWrite, not
            /// from EndWrite.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering BeginWrite (VerifyIfr): addr {_startOffset:X}, length {_inputDataLen:X}");

                // This uses the same index formula as programming, so verify reads back exactly
                // the records that program wrote for the same range.
                uint globAddr = (_startOffset % S12ZConst.S12Z_IFR_SIZE) / S12ZConst.S12Z_FLASH_PHRASE_SIZE;
                byte[] dataBytes = new byte[8];
                byte[] targetBytes = new byte[8];
                uint offset = 0;
                for (uint i = 0; i < slice.NumberOfSlices; i++)
                {
                    // Each index needs its own command before its 8 bytes can be read back.
                    MbApiResponse retVal = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.READ_ONCE, S12ZConst.READ_ONCE_PRM_CNT, _parms.ProgramTimeout, globAddr + i,
                        0x0000, 0x0000, 0x0000, 0x0000);
                    // A failed READ_ONCE is reported with the verify error code and the failing
                    // index.
                    if (retVal.Fail)
                    {
                        throw new ViperException(ErrorCodes.FlashOper_Verify_Flash_Failed,
                            $"DUT {_parms.DutId}: Read Once command failed at index={globAddr + i}.");
                    }

                    // Always reads 8 bytes from address 912 after the command. A return value of 0
                    // means success.
                    uint readStatus = _parms.AlgoBdmDesignS12Z.ReadMemoryNoDma(912, 8, dataBytes);
                    // Any nonzero status is a failure. The message gives the whole range rather
                    // than the index.
                    if (readStatus != 0)
                    {
                        throw new ViperException(ErrorCodes.FlashOper_Verify_Flash_Failed,
                            $"DUT {_parms.DutId}: Failed reading in address range 0x{_startOffset:X}-0x{_startOffset + _inputDataLen - 1:X}.");
                    }
                    // The expected bytes come from the slice at the current offset. A buffer
                    // shorter than NumberOfSlices × 8 throws here.
                    Array.Copy(slice.Data, offset, targetBytes, 0, 8);
                    // The per-byte loop runs only on mismatch, to report the first differing
                    // position and its expected and actual values.
                    if (!dataBytes.SequenceEqual(targetBytes))
                    {
                        // SequenceEqual has already found a difference, so at least one position
                        // differs and this loop always throws before it ends.
                        for (uint j = 0; j < 8; j++)
                        {
                            if (dataBytes[j] != targetBytes[j])
                                throw new ViperException(ErrorCodes.FlashOper_Verify_Flash_Failed,
                                    $"DUT {_parms.DutId}: P-Flash IFR failed at index={globAddr + i}, position={j}. Expected=0x{targetBytes[j]:X2}, Actual=0x{dataBytes[j]:X2}.");
                        }
                    }
                    // The offset into the slice buffer moves in step with the record index.
                    offset = offset + 8;
                }
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving BeginWrite (Verify): addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            /// <summary>
            /// There is nothing to wait for, so this method only logs.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                S12ZHelper.WriteDebugLine(
                    $"DUT{_parms.DutId}: EndWrite (Verify) addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Same offset calculation as programming, without MemoryMapOffset. For that reason
                // a range maps to the same indices in both.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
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

            /// <summary>
            /// Reported as not modifying the device because it only issues read commands.
            /// </summary>
            public bool ModifiesDevice => false;

            public virtual bool Test(Collection<DriverValidationError> errors) => false;

            public string Get(string msg) => null;

            public string Put(string cmd) => null;
        }

        /// <summary>
        /// Reads the area one 8-byte record at a time and appends each record to the caller's
        /// buffer.
        /// </summary>
        [Serializable]
        public class AlgoS12ZReadProgramIfr : IProduceDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private S12ZParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private uint _startOffset;
            /// <summary>
            /// Unlike the other two operations, this address includes MemoryMapOffset. Only its
            /// value modulo 64 affects the index.
            /// </summary>
            private uint _readStartAddress;
            private IMemoryRegion _currentRegion;

            public long SliceSize { get; set; }

            public AlgoS12ZReadProgramIfr(IAlgoFpgaApi api, S12ZParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                this.SliceSize = pageSize;
            }

            /// <summary>
            /// BeginRange must run first. The caller's buffer must hold at least (reqLen / 8) × 8
            /// bytes.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                // Example: 8 slices of 8 bytes give 0x40, which means 8 records.
                uint reqLen = (uint)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                S12ZHelper.WriteDebugLine($"DUT{_parms.DutId}: Entering Read: addr 0x{_readStartAddress:X}, length 0x{reqLen:X}");
                // Uses the absolute address, but only its value modulo 64 matters. Example:
                // 0x800018 gives index 3.
                uint globAddr = (_readStartAddress % S12ZConst.S12Z_IFR_SIZE) / S12ZConst.S12Z_FLASH_PHRASE_SIZE;
                // The buffer is filled again by each ReadMemoryNoDma call before it is copied out.
                byte[] dataBytes = new byte[8];
                uint offset = 0;
                // The record count comes from the byte length. Example: 0x40 bytes gives 8
                // records, and any remainder beyond a multiple of 8 is not read.
                for (uint i = 0; i < reqLen / 8; i++)
                {
                    // READ_ONCE is bounded by ProgramTimeout here, as in verify.
                    MbApiResponse retVal = _parms.AlgoBdmDesignS12Z.ExecuteCCOB(S12ZConst.READ_ONCE, S12ZConst.READ_ONCE_PRM_CNT, _parms.ProgramTimeout, globAddr + i,
                        0x0000, 0x0000, 0x0000, 0x0000);
                    if (retVal.Fail)
                    {
                        // Records copied before the failure stay in the caller's buffer. Later
                        // positions are left unwritten.
                        throw new ViperException(ErrorCodes.FlashOper_Read_Flash_Failed,
                            $"DUT {_parms.DutId}: Read Once command failed at index={globAddr + i}.");
                    }

                    // The same fixed 8-byte read from 912 as in verify.
                    uint readStatus = _parms.AlgoBdmDesignS12Z.ReadMemoryNoDma(912, 8, dataBytes);
                    if (readStatus != 0)
                    {
                        // Any nonzero status aborts the read. The message gives the full absolute
                        // range.
                        throw new ViperException(ErrorCodes.FlashOper_Read_Flash_Failed,
                            $"DUT {_parms.DutId}: Failed reading in address range 0x{_readStartAddress:X}-0x{_readStartAddress + reqLen - 1:X}.");
                    }
                    // The record is appended at the current offset. A destination too short for it
                    // makes Array.Copy throw.
                    Array.Copy(dataBytes, 0, dataSlice.Data, offset, 8);
                    offset = offset + 8;
                }
                S12ZHelper.WriteDebugLine($"DUT{_parms.DutId}: Leaving Read: addr {_readStartAddress:X}, length {reqLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                // Example: map offset 0x800000 plus offset 0x18 (start slice 3) gives 0x800018.
                // The offset is cast to uint before the addition.
                _readStartAddress = (uint)_currentRegion.MemoryMapOffset + _startOffset;
            }

            /// <summary>
            /// Nothing is checked at range end. rangeCrc is ignored.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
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

            /// <summary>
            /// Like the other operations, it reports no validation errors and returns false.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors) => false;

            public virtual bool Test(Collection<DriverValidationError> errors) => false;

            public string Get(string msg) => null;

            public string Put(string cmd) => null;
        }
    }
}
