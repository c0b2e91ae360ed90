// Device stand-in: the programmer's FPGA with the MicroBlaze BDM firmware and an S12Z chip in the
// socket, behind IAlgoFpgaApi. Not the real hardware: a plain model that answers each MicroBlaze
// command from its own state (MicroBlaze RAM and registers, the chip's memory, security and
// power), as the driver's BDM design and the example host use it.
using System.Buffers.Binary;

namespace AlgoPhy
{
    public class S12ZDeviceStandIn : IAlgoFpgaApi
    {
        // MicroBlaze registers and answers, as the BDM design defines them.
        private const uint StatusWord = 0x1FFC, CommandWord = 0x1FF8, DataLength = 0x1FF4, BufferAddress = 0x1FF0;
        private const uint ParamA = 0x1FE4, ParamB = 0x1FE0, ParamC = 0x1FDC, ParamD = 0x1FD8, ParamE = 0x1FD4;
        private const uint ErrorCode = 0x1FBC, ErrorData = 0x1FB8, ErrorAddress = 0x1FB4, ExpectedData = 0x1FB0;
        private const uint AppCmd = 0x1FA8, DeviceData = 0x1F94;
        private const uint HsCode1 = 0x120055AA, HsCode2 = 0x6700AA55, DeadCode = 0xDEADC0DE, UnknownCommand = 0xDEADBEEF;
        private const uint Ok = 0, Fail = 1, Busy = 0xFFFFFFFF, VerifyError = 5;

        // The chip: BDCCSR bits, the flash status register, the FCCOB registers and the flash areas.
        private const ushort BdcReset = 0xC000, BdcUnsec = 0x200, BdcReadOnly = 0x4200;
        private const uint Fstat = 0x386, Fccob = 0x390, Fsec = 0xFFFE0F, SectorSize = 512, RecordSize = 8;
        private const uint PFlashStart = 0xFE0000, PFlashEnd = 0x1000000, EepromStart = 0x100000, EepromEnd = 0x100200;
        private const uint OnceStart = 0x1FC0C0, OnceEnd = 0x1FC100;
        private static readonly (uint Start, uint End)[] Nvm = { (PFlashStart, PFlashEnd), (EepromStart, EepromEnd), (OnceStart, OnceEnd) };

        // Registers that a healthy chip shows after reset.
        private static readonly (uint Address, byte Value)[] ResetValues =
            { (0x06C3, 0x00), (0x06C7, 0x08), (0x06C9, 0x80), (Fstat, 0x80), (0x0387, 0x00), (0x03C0, 0x01) };

        private readonly byte[] _mb = new byte[0x2000];
        private readonly byte[] _chip = new byte[0x1000000];
        private bool _running, _vio, _vpp, _secured;
        private ushort _bdccsr;
        private uint _dmaCommand;

        /// <summary>
        /// A new chip: flash, EEPROM and the Program Once field blank, the security byte unsecured.
        /// </summary>
        public S12ZDeviceStandIn()
        {
            foreach (var (start, end) in Nvm)
            {
                Fill(start, end - start);
            }
            _chip[Fsec] = 0xFE;
        }

        public bool ChipPresent { get; set; } = true;

        public uint PartId { get; set; } = 0x00C10100;

        public ushort IrcTrim { get; set; } = 0x02A5;

        public void SaveChip(string path)
        {
            File.WriteAllBytes(path, Nvm.SelectMany(area => _chip[(int)area.Start..(int)area.End]).ToArray());
        }

        public void LoadChip(string path)
        {
            var image = File.ReadAllBytes(path);
            var offset = 0;
            foreach (var (start, end) in Nvm)
            {
                Array.Copy(image, offset, _chip, start, end - start);
                offset += (int)(end - start);
            }
        }

        #region MicroBlaze

        public void MBLoadByteCode(byte[] byteCode)
        {
            Array.Clear(_mb);
            _running = byteCode != null && byteCode.Length > 0;
            Write32(StatusWord, _running ? HsCode1 : DeadCode);
        }

        public void MBWriteMemory(uint value, uint address, bool lockBus)
        {
            Write32(address, value);
            if (address == CommandWord && value != 0 && _running)
            {
                Write32(CommandWord, 0);
                Write32(StatusWord, Execute(value));
            }
        }

        public void MBWriteMemory(byte[] data, uint address, uint length)
        {
            Array.Copy(data, 0, _mb, address, length);
        }

        public uint MBReadMemory(uint address, bool lockBus)
        {
            return Read32(address);
        }

        /// <summary>
        /// The host side of READ_FLASH_DMA: the chip's data from PARAM_A into the host's buffer.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (TakeDmaCommand() == 0x51)
            {
                Array.Copy(_chip, Read32(ParamA), data, 0, length);
                Write32(StatusWord, Ok);
            }
        }

        /// <summary>
        /// The host side of VERIFY_FLASH_DMA and WRITE_FLASH_DMA: the host pushes the slice data,
        /// of which MB_DATA_LENGTH bytes are verified against or programmed at PARAM_A.
        /// </summary>
        public void StartWriteDmaTransfer(byte[] data)
        {
            var command = TakeDmaCommand();
            if (command == 0x52 || command == 0x53)
            {
                var bytes = data.AsSpan(0, (int)Read32(DataLength));
                Write32(StatusWord, command == 0x52 ? Compare(Read32(ParamA), bytes) : Program(Read32(AppCmd), Read32(ParamA), bytes));
            }
        }

        private uint TakeDmaCommand()
        {
            var command = _dmaCommand;
            _dmaCommand = 0;
            return command;
        }

        private uint Execute(uint command)
        {
            if (command == 0x0F)            // GET_DEBUG_LOG: the second handshake
            {
                return HsCode2;
            }
            if (command == 0x11)            // INIT_SEQUENCER: the FPGA's own clock
            {
                return Ok;
            }
            return ChipPresent && _vio && _vpp ? ExecuteOnChip(command) : Fail;
        }

        private uint ExecuteOnChip(uint command)
        {
            uint a = Read32(ParamA), b = Read32(ParamB), c = Read32(ParamC);
            var buffer = _mb.AsSpan((int)Read32(BufferAddress), (int)Math.Min(Read32(DataLength), 0x400));
            switch (command)
            {
                case 0x12:                  // RESET_TO_BDM
                    Reset();
                    Write32(DeviceData, _bdccsr);
                    return Masked(_bdccsr, a, b);
                case 0x30:                  // READ_BDCSR
                    Write32(DeviceData, _bdccsr);
                    return b == 0 ? Ok : Masked(_bdccsr, a, b);
                case 0x40:                  // WRITE_BDCSR
                    _bdccsr = (ushort)(a & ~(uint)BdcReadOnly | (uint)(_bdccsr & BdcReadOnly));
                    return Ok;
                case 0x15:                  // BDM_ERASE
                    EraseAll();
                    _chip[Fsec] = 0xFE;
                    _secured = false;
                    _bdccsr |= BdcUnsec;
                    return Ok;
            }

            if (_secured)
            {
                return Fail;
            }

            switch (command)
            {
                case 0x31:                  // READ_BYTE, compared under the PARAM_C mask
                    Write32(DeviceData, _chip[a]);
                    return c == 0 ? Ok : Masked(_chip[a], b, c);
                case 0x32:                  // READ_DWORD
                    Write32(DeviceData, BinaryPrimitives.ReadUInt32BigEndian(_chip.AsSpan((int)a)));
                    return Ok;
                case 0x41:                  // WRITE_BYTE
                case 0x42:                  // WRITE_WORD
                case 0x43:                  // WRITE_DWORD
                    var size = command == 0x41 ? 1 : command == 0x42 ? 2 : 4;
                    for (var i = 0; i < size; i++)
                    {
                        WriteChip(a + (uint)i, (byte)(b >> (8 * (size - 1 - i))));
                    }
                    return Ok;
                case 0x20:                  // LOAD2MEM
                    for (var i = 0; i < buffer.Length; i++)
                    {
                        WriteChip(a + (uint)i, buffer[i]);
                    }
                    return Ok;
                case 0x21:                  // READ_BLOCK
                    _chip.AsSpan((int)a, buffer.Length).CopyTo(buffer);
                    return Ok;
                case 0x22:                  // VERIFY_BLOCK
                    return Compare(a, buffer);
                case 0x23:                  // WRITE_FLASH
                    return Program(Read32(AppCmd), a, buffer);
                case 0x13:                  // EXEC_CCOB
                    var status = FlashCommand(Read32(AppCmd), a, b, c);
                    Write32(DeviceData, _chip[Fstat]);
                    return status;
                case 0x51:                  // READ_FLASH_DMA
                case 0x52:                  // VERIFY_FLASH_DMA
                case 0x53:                  // WRITE_FLASH_DMA
                    _dmaCommand = command;
                    return Busy;
                default:
                    return UnknownCommand;
            }
        }

        #endregion

        #region Chip

        /// <summary>
        /// The chip answers only while present and powered; its pins are not modelled.
        /// </summary>
        public void SetPin(string pin, bool level)
        {
        }

        public void VioPowerUp(float voltage)
        {
            _vio = true;
        }

        public void VioPowerDown()
        {
            _vio = false;
        }

        public void VppPowerUp()
        {
            _vpp = true;
        }

        public void VppPowerDown()
        {
            _vpp = false;
        }

        private void Reset()
        {
            _secured = (_chip[Fsec] & 0x03) != 0x02;
            _bdccsr = (ushort)(BdcReset | (_secured ? 0 : BdcUnsec));
            Array.Clear(_chip, 0, 0x1000);
            foreach (var (address, value) in ResetValues)
            {
                _chip[address] = value;
            }
            BinaryPrimitives.WriteUInt32BigEndian(_chip, PartId);
            BinaryPrimitives.WriteUInt16BigEndian(_chip.AsSpan(0x6D8), IrcTrim);
        }

        /// <summary>
        /// A plain write: FSTAT clears its write-1-to-clear bits, the flash areas ignore it.
        /// </summary>
        private void WriteChip(uint address, byte value)
        {
            if (address == Fstat)
            {
                _chip[Fstat] &= (byte)~(value & 0x30);
            }
            else if (!Nvm.Any(area => InArea(address, 1, area.Start, area.End)))
            {
                _chip[address] = value;
            }
        }

        /// <summary>
        /// A CCOB command: MB_APP_CMD, the address and the data words (PARAM_B to PARAM_E).
        /// </summary>
        private uint FlashCommand(uint command, uint address, uint b, uint c)
        {
            ushort d = (ushort)Read32(ParamD), e = (ushort)Read32(ParamE);
            byte[] phrase = { (byte)(b >> 8), (byte)b, (byte)(c >> 8), (byte)c, (byte)(d >> 8), (byte)d, (byte)(e >> 8), (byte)e };
            var record = OnceStart + address * RecordSize;
            switch (command)
            {
                case 0x02:                  // ERASE_VERIFY_BLOCK
                    var block = Nvm.Take(2).FirstOrDefault(area => InArea(address, 1, area.Start, area.End));
                    return block.End == 0 ? Status(0x20, Fail) : Status(Blank(block.Start, block.End - block.Start) ? 0 : 0x03, Ok);
                case 0x03:                  // ERASE_VERIFY_P_SECTION, PARAM_B phrases
                    return !InArea(address, b * RecordSize, PFlashStart, PFlashEnd) ? Status(0x20, Fail)
                        : Status(Blank(address, b * RecordSize) ? 0 : 0x03, Ok);
                case 0x04:                  // READ_ONCE into the FCCOB registers
                    if (address >= (OnceEnd - OnceStart) / RecordSize)
                    {
                        return Status(0x20, Fail);
                    }
                    Array.Copy(_chip, record, _chip, Fccob, RecordSize);
                    return Status(0, Ok);
                case 0x06:                  // PROGRAM_FLASH
                    return Program(command, address, phrase);
                case 0x07:                  // PROGRAM_ONCE, refused on a programmed record
                    if (address >= (OnceEnd - OnceStart) / RecordSize || !Blank(record, RecordSize))
                    {
                        return Status(0x20, Fail);
                    }
                    phrase.CopyTo(_chip, record);
                    return Status(0, Ok);
                case 0x08:                  // ERASE_ALL_BLOCKS
                    EraseAll();
                    return Status(0, Ok);
                case 0x0A:                  // ERASE_P_SECTOR
                    if (!InArea(address, 1, PFlashStart, PFlashEnd))
                    {
                        return Status(0x20, Fail);
                    }
                    Fill(address & ~(SectorSize - 1), SectorSize);
                    return Status(0, Ok);
                case 0x0E:                  // SET_FIELD_MARGIN, the level in PARAM_B
                    return InArea(address, 1, PFlashStart, PFlashEnd) && b <= 4 ? Status(0, Ok) : Status(0x20, Fail);
                default:
                    return Status(0x20, Fail);
            }
        }

        /// <summary>
        /// Programs by AND, 0x06 only in P-Flash and 0x11 only in EEPROM; fails where the result
        /// differs from the data.
        /// </summary>
        private uint Program(uint command, uint address, ReadOnlySpan<byte> data)
        {
            var inBlock = command == 0x06 ? InArea(address, (uint)data.Length, PFlashStart, PFlashEnd)
                : command == 0x11 && InArea(address, (uint)data.Length, EepromStart, EepromEnd);
            if (!inBlock)
            {
                return Status(0x20, Fail);
            }
            for (var i = 0; i < data.Length; i++)
            {
                _chip[address + i] &= data[i];
            }
            var status = Compare(address, data);
            return Status(status == Ok ? 0 : 0x03, status);
        }

        /// <summary>
        /// Compares the chip with the data; the first difference goes to the error registers.
        /// </summary>
        private uint Compare(uint address, ReadOnlySpan<byte> data)
        {
            var i = _chip.AsSpan((int)address, data.Length).CommonPrefixLength(data);
            if (i == data.Length)
            {
                return Ok;
            }
            Write32(ErrorCode, VerifyError);
            Write32(ErrorData, _chip[address + i]);
            Write32(ErrorAddress, address + (uint)i);
            Write32(ExpectedData, data[i]);
            return Fail;
        }

        /// <summary>
        /// FSTAT after a flash command: CCIF, with ACCERR or the MGSTAT bits of that command.
        /// </summary>
        private uint Status(int flags, uint status)
        {
            _chip[Fstat] = (byte)(0x80 | flags);
            return status;
        }

        private bool Blank(uint start, uint length)
        {
            return _chip.AsSpan((int)start, (int)length).IndexOfAnyExcept((byte)0xFF) < 0;
        }

        /// <summary>
        /// Erases P-Flash and EEPROM; the Program Once field cannot be erased.
        /// </summary>
        private void EraseAll()
        {
            Fill(PFlashStart, PFlashEnd - PFlashStart);
            Fill(EepromStart, EepromEnd - EepromStart);
        }

        private void Fill(uint start, uint length)
        {
            _chip.AsSpan((int)start, (int)length).Fill(0xFF);
        }

        private static bool InArea(uint address, uint length, uint start, uint end)
        {
            return address >= start && (ulong)address + length <= end;
        }

        private static uint Masked(uint value, uint expected, uint mask)
        {
            return (value & mask) == (expected & mask) ? Ok : Fail;
        }

        #endregion

        private uint Read32(uint address)
        {
            return BitConverter.ToUInt32(_mb, (int)address);
        }

        private void Write32(uint address, uint value)
        {
            BitConverter.TryWriteBytes(_mb.AsSpan((int)address), value);
        }
    }
}
