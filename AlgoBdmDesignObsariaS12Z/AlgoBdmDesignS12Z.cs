using System;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;

namespace AlgoBdmDesignObsariaS12Z
{
    /// <summary>
    /// Base class for Algo BDM OBSARIA S12Z
    /// </summary>
    public class AlgoBdmDesignS12Z : IMicroBlaze
    {
        /// <summary>
        /// Logger
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

         /********************************************************************
         *  MicroBlaze definitions
         *******************************************************************/

        /// <summary>
        /// <para>Description:</para>
        /// Defines address for exchange of the data with the MB SW via RAM.
        /// </summary>
        public const uint MB_DATA_BUFFER_START_ADDRESS = 0x20;      // MB SW RAM starts at 0x08, first 24 Bytes are used internaly

        /// <summary>
        /// <para>Description:</para>
        /// Defines maximal size of the data that can be exchanged with the MB SW via RAM. 1KB but can be redefined between (0x08 - 1024)
        /// </summary>
        public const uint MB_DATA_BUFFER_MAX_SIZE_1KB = 1024;

        /// <summary>
        /// <para>Description:</para>
        /// Definition of the MB commands.
        /// </summary>
        private class MbCommands
        {
            public const uint GET_DEBUG_LOG = 0x0F;     //get debug log

            public const uint INIT_SEQUENCER = 0x11;    //initialize sequencer
            public const uint RESET_TO_BDM = 0x12;      //set target to BDM mode at reset
            public const uint EXEC_CCOB = 0x13;         //excecuteCCOB
            public const uint BDM_ERASE = 0x15;         //erase mCUM

            public const uint LOAD2MEM = 0x20;          //load to mem
            public const uint READ_BLOCK = 0x21;        //read from memery address range without interpretation
            public const uint VERIFY_BLOCK = 0x22;      //verify data to memery address without overrange check (used too for reading and compare FLASHCR and FLASHSR)
            public const uint WRITE_FLASH = 0x23;       //write to flash

            public const uint READ_BDCSR = 0x30;        //read BDC via subclock
            public const uint READ_BYTE = 0x31;         //read byte at address in subclock
            public const uint READ_DWORD = 0x32;        //read dword at address in subclock

            public const uint WRITE_BDCSR = 0x40;       //write BDC via subclock
            public const uint WRITE_BYTE = 0x41;        //write byte at address in subclock
            public const uint WRITE_WORD = 0x42;        //write to address in subclock
            public const uint WRITE_DWORD = 0x43;       //write to address in subclock 

            public const uint READ_FLASH_DMA = 0x51;        //read content of the flash with DMA support
            public const uint VERIFY_FLASH_DMA = 0x52;      //veify content of the flash with DMA support
            public const uint WRITE_FLASH_DMA = 0x53;       //write content of the flash with DMA support

        };

        /// <summary>
        /// <para>Description:</para>
        /// Definition of the status codes returned from the FW.
        /// </summary>
        public enum MbStatusCodes : uint
        {
            STATUS_OK = 0x00000000,                                                     //general OK
            STATUS_FAIL = 0x00000001,                                                   //general fail

            STATUS_VERIFY_ERROR = 0x00000005,                                           //verify data error
            STATUS_BUFFER_SIZE_ERROR = 0xE5000020 /*E_WRONG_DATA_BUFFER_SIZE_ERROR*/,   //data buffer too small
            STATUS_EXEC_TIMEOUT_ERROR = 0xEE010030 /*E_CCOB_EXEC_TIMEOUT_ERROR*/,       //ccobExec timeout-error
            STATUS_INVALID = 0xEE000000 /*E_INVALID_DATA*/,                             //not used
            STATUS_UNKNOWN_CMD_ERROR = 0xDEADBEEF,                                      //unknown command
            STATUS_FATAL_ERROR = 0xDEADC0DE                                             //dead-code fatal error
        }

        /// <summary>
        /// <para>Description:</para>
        /// Defines all MB Registers
        /// </summary>
        public class MbRegister
        {
            //MB Status-,Control- and Parameterregisters
            public const uint MB_STATUS_WORD = 0x1FFC;       //32 bit status register where MB returns status in lowest 4 Byte.This register can also be read over BDM.
            public const uint MB_COMMAND_WORD = 0x1FF8;      //32 bit command register where host writes command to launch execution. This register can also be written  over BDM. It is written at the end 
                                                            //when all other input parameters are set.
            public const uint MB_DATA_LENGTH = 0x1FF4;       //sets the length of the data blocks that will be read, written or verifyd form/to SRAM or flash.One MB_DATA_LENGTH can handle
                                                            //a maximum of 1KB. If more data is to be transferred all steps have to be repeated until each byte is written or read.
            public const uint MB_ADDRESS = 0x1FF0;       //Start address of the data buffer MB_GENERAL_BUFFER_ADDRESS inside of MB RAM.
            public const uint MB_DATA = 0x1FEC;              //this register is used in variouse commands for different purposes.
                                                            //For DMA_SER_CH1_INIT this register is used as offset for the DMA_SERCH1 address
            public const uint MB_SEQ_FREQ = 0x1FE8;          //frequency of the used sequencer in Hz.Would be written during initial startup to SW.

            public const uint MB_PARAM_A = 0x1FE4;            
            public const uint MB_PARAM_B = 0x1FE0;
            public const uint MB_PARAM_C = 0x1FDC;
            public const uint MB_PARAM_D = 0x1FD8;
            public const uint MB_PARAM_E = 0x1FD4;
            public const uint MB_PARAM_F = 0x1FD0;

            public const uint MB_ERROR_CODE = 0x1FBC;        //if an error occures this register gives a flag in err_code[31:16] to tell which part of the command execute fails.The low 16 Bit
                                                            //gives the BDM_STATUS_flags at the point of error or which calc. value was wrong at MCM_CHECKSUM
            public const uint MB_ERROR_DATA = 0x1FB8;        //in case of a verify error this registers gives back the wrong data.Otherwise 0.
            public const uint MB_ERROR_ADDR = 0x1FB4;        //in case of a verify error this registers gives back the address of the wrong data byte.Otherwise 0.
            public const uint MB_EXPECTED_DATA = 0x1FB0;     //in case of a verify error this registers gives back the intended data.

            public const uint MB_APP_START = 0x1FAC;         //pretended start address to where the app can be putted inside the RAM memory. For higher EPP speed this should word bounded.
            public const uint MB_APP_CMD = 0x1FA8;           //command for flash:bit[0] = erase, bit[1]=verify and bit[2]=program; mass erase and on-the-fly protection is set in bit[3] and bit[4]
            public const uint MB_APP_PRM = 0x1FA4;           //number of prms (address and data) that goes with a flash app command
            public const uint MB_APP_TIMEOUT = 0x1FA0;       //timeout for flash command execution

            public const uint MB_DATA_START = 0x1F9C;        //special register for the POLLING loop. The loop collects the posted read data and tags interested memory area for the t/hi path access detection.start address of the tagged buffer can be put here, that was used by a DMA-channel host access.
            public const uint MB_DATABUF_LEN = 0x1F98;       //special register for the POLLING loop. The loop collects the posted read data and tags interested memory area for the t/hi path access detection.size of the tagged buffer can be put here, that was used by a DMA-channel host access.

            //MB Data registers -> will mainly used for reading and verifying of data
            public const uint MB_DEVICE_DATA = 0x1F94;           //32 bit device read data register. Used mainly for read-op-results.
            public const uint MB_LAST_SM_BANK = 0x1F90;          //last configured sm-bank and socket size in bytes into this register before any shared memory will be used! Important for BDM DMA operation!

            public const uint HS_CODE1 = 0x120055AA;    //handshake code 1 at SW start up
            public const uint HS_CODE2 = 0x6700AA55;    //Handshake code 2 at SW start up
            public const uint DEAD_CODE = 0xDEADC0DE;   //MB has no program
        };

        /// <summary>
        /// <para>Description:</para>
        /// Timeout of the DMA operation, used to wait for the MB_ExecuteCmd.
        /// </summary>
        public const uint TIMEOUT_DMA_OPERATION = 10000;      //10s

        /// <summary>
        /// <para>Description:</para>
        /// Timeout of 100 msec used basically for e.g. the initialization. 
        /// </summary>
        public const uint TIMEOUT_100_MSEC = 100;      //100ms basically used for the initialization

        /// <summary>
        /// <para>Description:</para>
        /// Timeout of 1 sec used basically for flash commands execution. 
        /// </summary>
        public const uint TIMEOUT_1_SEC = 1000;      //1s for flash commands execution

        /// <summary>
        /// <para>Description:</para>
        /// Timeout of 5 sec used basically for MB-process wait. 
        /// </summary>
        public const uint TIMEOUT_5_SEC = 5000;      //5s for MB-process wait

        /// <summary>
        /// <para>Description:</para>
        /// Timeout of 10 sec used basically for MB-process wait. 
        /// </summary>
        public const uint TIMEOUT_10_SEC = 10000;      //10s for MB-process wait

        /// <summary>
        /// <para>Description:</para>
        /// Timeout of 15 sec used basically for MB-process wait. 
        /// </summary>
        public const uint TIMEOUT_15_SEC = 15000;      //15s for MB-process wait 

        /// <summary>
        /// <para>Description:</para>
        /// Timeout of 100 sec used basically for the chip erase. 
        /// </summary>
        public const uint TIMEOUT_100_SEC = 100000;     //100s for chip erase

        /// <summary>
        /// <para>Description:</para>
        /// Algorithm API reference. 
        /// </summary>
        private readonly IAlgoFpgaApi _api;

        /// <summary>
        /// <para>Description:</para>
        /// Constructor. 
        /// </summary>
        public AlgoBdmDesignS12Z(IAlgoFpgaApi api)
        {
            _api = api;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Get a byte code to be put into MC end executed on the FPGA. 
        /// </summary>
        public byte[] GetByteCode()
        {
            return Properties.Resources.VBdmS12Z;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Wait until the MB command execution ends.
        /// </summary>
        /// <param name="timeoutMs">Timeout in msec</param>
        /// <returns>MB command or status word</returns>
        private uint WaitCommandExecution(long timeoutMs = TIMEOUT_100_MSEC)
        {
            // Starts non-zero so that a zero timeout, which skips the loop, is reported as a
            // pending command rather than as success.
            uint mbCmdStatus = 1;
            
            // Polls about once per millisecond, so timeoutMs is a count of polls and the real wait
            // is at least that long. The MB clears the command word to zero when it has taken the
            // command.
            for (int i=0; i<timeoutMs; i++)
            {
                mbCmdStatus = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD, false);
                if (mbCmdStatus == 0)
                {
                    break;
                }

                Thread.Sleep(1);
            }

            //command timeout present? If not command execution was successfull!
            if (mbCmdStatus != 0)
            {
                // A non-zero return here is the command code still sitting in the command word.
                // Callers cannot tell it apart from a status code.
                return mbCmdStatus;
            }

            //MB status check
            uint mbStatus = 1;
            // The status poll is fixed at 1000 rounds of about 1 ms each and does not depend on
            // timeoutMs. It stops only on 0 or 1. Any other value still present after the last
            // round is returned as it is.
            for (int i=0; i<TIMEOUT_1_SEC; i++)
            {
                mbStatus = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if ((mbStatus == 0) || (mbStatus == 1))
                {
                    break;
                }
                Thread.Sleep(1);
            }
          
            return mbStatus;
        }

                /// <summary>
        /// <para>Description:</para>
        /// Get Status Word of the MC.
        /// </summary>
        /// <param name="timeoutMs">Timeout in msec</param>
        /// <returns>Status word value</returns>
        public uint MbGetStatusWord(long timeoutMs = TIMEOUT_100_MSEC)
        {
            uint mbStatus = 1;

            // Runs timeoutMs + 1 rounds, so a timeout of 0 still reads the status once. For
            // example, TIMEOUT_DMA_OPERATION (10000) gives up to 10001 reads at 1 ms apart. Only
            // zero ends the loop early, so a fail code keeps it polling until the timeout runs
            // out.
            for (int i=0; i<(timeoutMs+1); i++)
            {
                mbStatus = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (mbStatus == 0)
                {
                    break;
                }
                Thread.Sleep(1);
            }

            // After a timeout this returns the last value read, which may be a fail code or a
            // value left over from earlier.
            return mbStatus;
        }

        /// <summary>
        /// Waits until the MB has taken a command, shown by the command word going back to zero. It
        /// throws instead of returning a status, so callers of the DMA start methods only get here
        /// once the MB is ready for the host-side transfer.
        /// </summary>
        public void MbGetControlWord(long timeoutMs = TIMEOUT_100_MSEC)
        {
            uint mbStatus = 1;

            for (int i=0; i<(timeoutMs+1); i++)
            {
                mbStatus = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD, false);
                if (mbStatus == 0)
                {
                    break;
                }
                Thread.Sleep(1);
            }

            if (mbStatus != 0)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ALGO_EXEC_HARDWARE,
                    "MB - DMA initialization failed. ");
            }
        }

        /// <summary>
        /// <para>Description:</para>
        /// Wait until the DMA operation finishes.
        /// </summary>
        /// <returns>Command execution status</returns>
        public MbApiResponse MbWaitDma()
        {
            MbApiResponse ret = new MbApiResponse();

            // Any non-zero status word, including the STATUS_FAIL value 1, counts as failure.
            ret.Fail = MbGetStatusWord(TIMEOUT_DMA_OPERATION) != 0;

            if (ret.Fail)
            {
                // The four error registers are read only after a failure. Their contents are only
                // meaningful once the MB has reported an error.
                UInt32 errorCode = _api.MBReadMemory(MbRegister.MB_ERROR_CODE, false);
                UInt32 readData = _api.MBReadMemory(MbRegister.MB_ERROR_DATA, false);
                UInt32 errorAddress = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR, false);
                UInt32 expectedData = _api.MBReadMemory(MbRegister.MB_EXPECTED_DATA, false);

                ret.ResponseString = $"Expected: 0x{expectedData:X2}, Actual: 0x{readData:X2} at address: 0x{errorAddress:X4} (ec=0x{errorCode:X8}).";

                ret.ResponseValue = readData;
            }

            return ret;
        }

        /// <summary>
        /// <para>Description:</para>
        /// MB handshake is performed with the code at MB startup. 
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            // This read is needed before polling for the handshake. Without it the MB is still in
            // the boot range and the first handshake code does not show up.
            uint mbStatus = _api.MBReadMemory(MbRegister.MB_DATA, false); // dummy access to goes out of boot range

            // Tries only 20 times with no delay between reads, so the MB code must already be
            // running when this is called.
            for (int i = 0; i < 20; i++)
            {
                mbStatus = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (mbStatus == MbRegister.HS_CODE1)
                {
                    break;
                }
            }

            if (mbStatus != MbRegister.HS_CODE1)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ALGO_EXEC_HARDWARE, "MB - ByteCode did not start up. Missed 1st HS. ");
            }


            // Writing this command asks the MB to answer with the second handshake code. It only
            // works after the first code has been seen.
            _api.MBWriteMemory(MbCommands.GET_DEBUG_LOG, MbRegister.MB_COMMAND_WORD, false);   //calls MB fw handshake process
            for (int i = 0; i < 10; ++i)
            {
                mbStatus = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);     //MB reactes with another handshake code
                if (mbStatus == MbRegister.HS_CODE2)
                {
                    break;
                }
            }

            if (mbStatus != MbRegister.HS_CODE2)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.ALGO_EXEC_HARDWARE, "MB - ByteCode did not react to 2nd HS. ");
            }

            //read last setup reg.0f if MB was died befor
            // The value read here is not used. It is only the read access on this register that
            // happens.
            _api.MBReadMemory(MbRegister.MB_LAST_SM_BANK, false);

            // Clears the command word so that the next command starts from an idle state.
            _api.MBWriteMemory(0, MbRegister.MB_COMMAND_WORD, false);
        }

        /// <summary>
        /// <para>Description:</para>
        /// Initialize the sequencer. 
        /// </summary>
        /// <param name="seqFreq">Sequencer frequency in Hz</param>
        /// <returns>Command execution status</returns>
        public bool InitializeSequencer(uint seqFreq)
        {
            _api.MBWriteMemory(seqFreq, MbRegister.MB_SEQ_FREQ, false);
            _api.MBWriteMemory(MbCommands.INIT_SEQUENCER, MbRegister.MB_COMMAND_WORD, false);

            // Returns true when WaitCommandExecution gives a non-zero value, meaning a pending
            // command or a fail status. So true means failure, not success.
            return WaitCommandExecution(TIMEOUT_100_MSEC) != 0;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Reset the target into BDM mode. 
        /// </summary>
        /// <param name="seqFreq">Sequencer frequency in Hz</param>
        /// <param name="expectedBdcStatus">Expected BDM STATUS - low byte</param>
        /// <param name="mask">Mask for ignoring BDM STATUS LOW</param>
        /// <param name="bdcStatus">BDM STATUS after the operation - low byte</param>
        /// <returns>Command execution status</returns>
        public bool ResetToBdm(uint seqFreq, ushort expectedBdcStatus, ushort mask, out ushort bdcStatus)
        {
            _api.MBWriteMemory(seqFreq, MbRegister.MB_SEQ_FREQ, false);
            _api.MBWriteMemory(expectedBdcStatus, MbRegister.MB_PARAM_A, false);    //expected BDM status
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_B, false);                 //mask for BDM status

            _api.MBWriteMemory(MbCommands.RESET_TO_BDM, MbRegister.MB_COMMAND_WORD, false);

            uint mbCmdStatus = WaitCommandExecution(TIMEOUT_100_MSEC);
            // Device data is read whether or not the command succeeded, so bdcStatus may hold an
            // old value after a failure.
            bdcStatus = (ushort)_api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);

            // As in InitializeSequencer, true here means the reset command failed.
            return mbCmdStatus != 0;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Read BDC status
        /// </summary>
        /// <param name="bdcStatus">BDM Status register</param>
        /// <returns>Status of MB</returns>
        public UInt32 ReadBdcStatus(ref UInt16 bdcStatus)
        {
            // Setting the mask to zero asks the MB only to read the register, with no comparison
            // against an expected status.
            _api.MBWriteMemory(0, MbRegister.MB_PARAM_B, false);    //no status
            _api.MBWriteMemory(MbCommands.READ_BDCSR, MbRegister.MB_COMMAND_WORD, false);
            uint mbCmdStatus = MbGetStatusWord();

            if (mbCmdStatus == 0)
            {
                // Only the low 16 bits of the device data register are kept.
                bdcStatus = (UInt16)_api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);
            }

            return mbCmdStatus;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Verify BDM status
        /// </summary>
        /// <param name="status">Required status of the BDC</param>
        /// <param name="mask">Mask for verification</param>
        public MbApiResponse VerifyBdcStatus(UInt16 status, UInt16 mask)
        {
            MbApiResponse ret = new MbApiResponse();
            ret.Fail = false;

            _api.MBWriteMemory(status, MbRegister.MB_PARAM_A, false);    //required status
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_B, false);    //verification mask
            _api.MBWriteMemory(MbCommands.READ_BDCSR, MbRegister.MB_COMMAND_WORD, false);
            // Uses the same READ_BDCSR command as ReadBdcStatus. Because PARAM_B is non-zero, the
            // MB also compares the register against PARAM_A.
            ret.Fail = MbGetStatusWord() != 0;

            if (ret.Fail)
            {
                // Only the low byte of the actual status is returned on failure.
                ret.ResponseValue = (byte)_api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);
            }

            return ret;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Write /decode BDC
        /// </summary>
        /// <param name="data">Data to be written into the BDC</param>
        /// <returns>Status of MB</returns>
        public uint WriteBdc(ushort data)
        {
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_A, false);    //data to be written
            _api.MBWriteMemory(MbCommands.WRITE_BDCSR, MbRegister.MB_COMMAND_WORD, false);

            return MbGetStatusWord();
        }

        /// <summary>
        /// <para>Description:</para>
        /// Main memory mass erase
        /// </summary>
        /// <param name="timeout">Timeout in ms</param>
        /// <returns>Operation result</returns>
        public MbApiResponse BdmErase(UInt32 timeout)
        {
            MbApiResponse ret = new MbApiResponse();
            ret.Fail = false;

            _api.MBWriteMemory(timeout, MbRegister.MB_APP_TIMEOUT, false);
            _api.MBWriteMemory(MbCommands.BDM_ERASE, MbRegister.MB_COMMAND_WORD, false);
            // Polls for as long as the erase timeout passed to the MB.
            ret.Fail = MbGetStatusWord(timeout) != 0;

            if (ret.Fail)
            {
                ret.ResponseValue = (byte)_api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);
            }

            return ret;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Read 8 bit without auto increment
        /// </summary>
        /// <param name="readData8">Readed data - 1Byte</param>
        /// <param name="address">Address for read</param>
        public UInt32 ReadByte(ref byte readData8, uint address)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            // Setting PARAM_C to zero means no auto-increment of the address.
            _api.MBWriteMemory(0, MbRegister.MB_PARAM_C, false);       //no increment
            _api.MBWriteMemory(MbCommands.READ_BYTE, MbRegister.MB_COMMAND_WORD, false);
            UInt32 mbCmdStatus = MbGetStatusWord();

            if (mbCmdStatus == 0)
            {
                readData8 = (byte)_api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);
            }

            return mbCmdStatus;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Read 32 bit without auto increment
        /// </summary>
        /// <param name="readData32">Readed data - 4Byte</param>
        /// <param name="address">Address for read</param>
        public UInt32 ReadDword(ref UInt32 readData32, uint address)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(0, MbRegister.MB_PARAM_C, false);       //no increment
            _api.MBWriteMemory(MbCommands.READ_DWORD, MbRegister.MB_COMMAND_WORD, false);
            UInt32 mbCmdStatus = MbGetStatusWord();

            if (mbCmdStatus == 0)
            {
                readData32 = _api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);
            }

            return mbCmdStatus;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Check byte without auto increment.
        /// </summary>
        /// <param name="address">Address to verify</param>
        /// <param name="data">Data to be written</param>
        /// <param name="mask">Mask for verification</param>
        public MbApiResponse VerifyByte(uint address, byte data, byte mask)
        {
            MbApiResponse ret = new MbApiResponse();
            ret.Fail = false;

            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_C, false);
            // Uses the READ_BYTE command. With a non-zero mask in PARAM_C, the MB checks the byte
            // against PARAM_B instead of just reading it.
            _api.MBWriteMemory(MbCommands.READ_BYTE, MbRegister.MB_COMMAND_WORD, false);
            ret.Fail = MbGetStatusWord() != 0;

            if (ret.Fail)
            {
                ret.ResponseValue = _api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);
            }

            return ret;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Write byte without auto increment
        /// </summary>
        /// <param name="address">Address to write</param>
        /// <param name="data">Data to be written</param>
        public uint WriteByte(uint address, byte data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(MbCommands.WRITE_BYTE, MbRegister.MB_COMMAND_WORD, false);

            return MbGetStatusWord();
        }

        /// <summary>
        /// <para>Description:</para>
        /// Write word without auto increment
        /// </summary>
        /// <param name="address">Address to write</param>
        /// <param name="data">Data to be written</param>
        public uint WriteWord(uint address, ushort data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(MbCommands.WRITE_WORD, MbRegister.MB_COMMAND_WORD, false);

            return MbGetStatusWord();
        }

        /// <summary>
        /// <para>Description:</para>
        /// Write dword without auto increment
        /// </summary>
        /// <param name="address">Address to write</param>
        /// <param name="data">Data to be written</param>
        public uint WriteDword(uint address, uint data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(MbCommands.WRITE_DWORD, MbRegister.MB_COMMAND_WORD, false);

            return MbGetStatusWord();
        }

        /// <summary>
        /// <para>Description:</para>
        /// Load data into the MB memory without the DMA support. Maximum data length to be loaded is 1KB.
        /// </summary>
        /// <param name="areaStartAddress">Start address of the area</param>
        /// <param name="areaLength">Area length in Bytes</param>
        /// <param name="data">Data to be loaded into the memory</param>
        /// <returns>Status of MB</returns>
        public uint LoadRamNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {
            uint status = 0;

            // Checks length before anything is written, so a buffer that is too small leaves the
            // MB registers as they were.
            if (areaLength > data.Length)
            {
                return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;   //data buffer to small
            }

            // The buffer address is set once and used by every chunk below.
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS, false);        //setup data buffer for exchange of the data

            uint offset = 0;
            uint toSend = areaLength;
            while (toSend > 0)
            {
                // Each round sends at most 1 KB. For example, 2500 bytes go as 1024, 1024 and 452,
                // with the target address moving forward by the same offset each time.
                uint dataChunk = toSend > MB_DATA_BUFFER_MAX_SIZE_1KB ? MB_DATA_BUFFER_MAX_SIZE_1KB : toSend;
                byte[] data1KB = new byte[dataChunk];
                Array.Copy(data, offset, data1KB, 0, dataChunk);

                _api.MBWriteMemory(areaStartAddress + offset, MbRegister.MB_PARAM_A, false);           //address where the data should be stored
                _api.MBWriteMemory(dataChunk, MbRegister.MB_DATA_LENGTH, false);                       //number of bytes to program
                // The chunk data must be in MB RAM before the command word is written, because
                // writing the command word starts execution.
                _api.MBWriteMemory(data1KB, MB_DATA_BUFFER_START_ADDRESS, dataChunk);     //data to be stored
                _api.MBWriteMemory(MbCommands.LOAD2MEM, MbRegister.MB_COMMAND_WORD, false);

                status = MbGetStatusWord();
                offset += dataChunk;
                toSend -= dataChunk;

                // Offset and remaining count are already advanced when this stops, but the
                // returned status comes from the chunk that failed.
                if (status != 0)
                {
                    break;
                }
            } //while

            return status;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Verify memory without DMA support. Maximum data length to be verified is 1KB.
        /// </summary>
        /// <param name="areaStartAddress">Start address of the area</param>
        /// <param name="areaLength">Area length in Bytes</param>
        /// <param name="data">Data to be verified with the memory content</param>
        public MbApiResponse VerifyMemoryNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {
            MbApiResponse ret = new MbApiResponse();
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS, false); //setup data buffer

            uint offset = 0;
            uint toSend = areaLength;
            // There is no length check here. If data is shorter than areaLength, Array.Copy
            // throws.
            while (toSend > 0)
            {
                uint dataChunk = toSend > MB_DATA_BUFFER_MAX_SIZE_1KB ? MB_DATA_BUFFER_MAX_SIZE_1KB : toSend;
                byte[] data1KB = new byte[dataChunk];
                Array.Copy(data, offset, data1KB, 0, dataChunk);

                _api.MBWriteMemory(areaStartAddress + offset, MbRegister.MB_PARAM_A, false);       //address where the data should be read from
                _api.MBWriteMemory(dataChunk, MbRegister.MB_DATA_LENGTH, false);                    //number of bytes to verify
                _api.MBWriteMemory(data1KB, MB_DATA_BUFFER_START_ADDRESS, dataChunk);   //data to be verifyied
                _api.MBWriteMemory(MbCommands.VERIFY_BLOCK, MbRegister.MB_COMMAND_WORD, false);

                ret.Fail = MbGetStatusWord() != 0;

                if (ret.Fail)
                {
                    UInt32 errorCode = _api.MBReadMemory(MbRegister.MB_ERROR_CODE, false);
                    UInt32 readData = _api.MBReadMemory(MbRegister.MB_ERROR_DATA, false);
                    UInt32 errorAddress = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR, false);
                    UInt32 expectedData = _api.MBReadMemory(MbRegister.MB_EXPECTED_DATA, false);

                    ret.ResponseString = $"ECode: 0x{errorCode:X8}, Expected: 0x{expectedData:X2}, Actual:0x{readData:X2}, Address:0x{errorAddress:X4}.";
                    ret.ResponseValue = readData;
                    break;
                }

                offset += dataChunk;
                toSend -= dataChunk;
            }

            return ret;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Write flash memory without DMA support. Maximum data length to be verified is 1KB.
        /// </summary>
        /// <param name="areaStartAddress">Start address of the area</param>
        /// <param name="areaLength">Area length in Bytes</param>
        /// <param name="data">Data to be verified with the memory content</param>
        /// <param name="timeout">Timeout of the flash app in msec</param>
        /// <param name="appCmd">Flash-App Command</param>
        /// <param name="dataBufferStartInRam">Start address inside the RAM from where flash app loads the variables</param>
        /// <param name="dataBufferLength">Length of the RAM memory starting from the start address</param>
        public MbApiResponse WriteFlashNoDma(uint areaStartAddress, uint areaLength, byte[] data, uint timeout, byte appCmd, uint dataBufferStartInRam, uint dataBufferLength)
        {
            MbApiResponse ret = new MbApiResponse();
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS, false);        //setup data buffer for exchange of the data
            // The flash-app settings are written once, before the loop, and stay the same for
            // every chunk.
            _api.MBWriteMemory(appCmd, MbRegister.MB_APP_CMD, false);
            _api.MBWriteMemory(timeout, MbRegister.MB_APP_TIMEOUT, false);
            _api.MBWriteMemory(dataBufferStartInRam, MbRegister.MB_DATA_START, false);
            _api.MBWriteMemory(dataBufferLength, MbRegister.MB_DATABUF_LEN, false);

            uint offset = 0;
            uint toSend = areaLength;
            while (toSend > 0)
            {
                uint dataChunk = toSend > MB_DATA_BUFFER_MAX_SIZE_1KB ? MB_DATA_BUFFER_MAX_SIZE_1KB : toSend;
                byte[] data1KB = new byte[dataChunk];
                Array.Copy(data, offset, data1KB, 0, dataChunk);

                _api.MBWriteMemory(areaStartAddress + offset, MbRegister.MB_PARAM_A, false);           //address where the data should be stored
                _api.MBWriteMemory(dataChunk, MbRegister.MB_DATA_LENGTH, false);                       //number of bytes to program
                _api.MBWriteMemory(data1KB, MB_DATA_BUFFER_START_ADDRESS, dataChunk);     //data to be stored

                _api.MBWriteMemory(MbCommands.WRITE_FLASH, MbRegister.MB_COMMAND_WORD, false);

                ret.Fail = MbGetStatusWord() != 0;

                if (ret.Fail)
                {
                    UInt32 errorCode = _api.MBReadMemory(MbRegister.MB_ERROR_CODE, false);
                    UInt32 readData = _api.MBReadMemory(MbRegister.MB_ERROR_DATA, false);
                    UInt32 errorAddress = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR, false);
                    UInt32 expectedData = _api.MBReadMemory(MbRegister.MB_EXPECTED_DATA, false);

                    ret.ResponseString = $"ECode: 0x{errorCode:X8}, Expected: 0x{expectedData:X2}, Actual:0x{readData:X2}, Address:0x{errorAddress:X4}.";
                    ret.ResponseValue = readData;
                    break;
                }

                offset += dataChunk;
                toSend -= dataChunk;
            } //while

            return ret;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Read memory without DMA support. Maximum data length to be verified is 1KB.
        /// </summary>
        /// <param name="areaStartAddress">Start address of the area</param>
        /// <param name="areaLength">Area length in Bytes</param>
        /// <param name="data">Buffer for the data read from the memory</param>
        public UInt32 ReadMemoryNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS, false); //setup data buffer

            uint offset = 0;
            while (offset < areaLength)
            {
                // Chunks are at most 1 KB, with the last one shorter.
                UInt32 dataChunk = MB_DATA_BUFFER_MAX_SIZE_1KB;

                if (areaLength - offset < dataChunk)
                {
                    dataChunk = areaLength - offset;
                }

                _api.MBWriteMemory(areaStartAddress + offset, MbRegister.MB_PARAM_A, false);       //address where the data should be read from
                _api.MBWriteMemory(dataChunk, MbRegister.MB_DATA_LENGTH, false);                    //number of bytes to read

                _api.MBWriteMemory(MbCommands.READ_BLOCK, MbRegister.MB_COMMAND_WORD, false);

                // The MB must finish the read before the buffer in its RAM is copied out. The wait
                // is fixed at about 1000 polls.
                UInt32 mbStatus = MbGetStatusWord(TIMEOUT_1_SEC);
                if (mbStatus != 0)
                {
                    return mbStatus;
                }

                // Copies four bytes per read, lowest byte first. A chunk whose length is not a
                // multiple of 4 still writes whole groups of four, so data must have room for
                // areaLength rounded up to a multiple of 4.
                for (uint i = 0; i < dataChunk; i += 4)
                {
                    uint read32 = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + i, false);

                    data[offset + i] = (byte)(read32 >> 0);
                    data[offset + i + 1] = (byte)(read32 >> 8);
                    data[offset + i + 2] = (byte)(read32 >> 16);
                    data[offset + i + 3] = (byte)(read32 >> 24);
                }

                offset += dataChunk;
            } //while

            return 0;
        }

        /// <summary>
        /// <para>Description:</para>
        /// Read memory with DMA support. 
        /// Area to be read from has to be preinitialized and DMA-buffer has to be started before this method is called.
        /// </summary>
        /// <param name="startAddress">Start address of the area</param>
        /// <param name="length">Length of the area</param>
        /// <param name="data">Buffer for the data read from the memory</param>
        /// <returns>Status of MB</returns>
        public uint ReadMemoryDma(uint startAddress, uint length, byte[] data)
        {
            _api.MBWriteMemory(startAddress, MbRegister.MB_PARAM_A, false);       //address where the data should be read from

            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH, false);    //number of bytes to read in DMA-mode
            _api.MBWriteMemory(MbCommands.READ_FLASH_DMA, MbRegister.MB_COMMAND_WORD, false);

            // The host transfer starts only after the command word is written, so the MB is
            // already set up when the data flows.
            _api.StartReadDmaTransfer(data, (int)length);         //start DMA transfer after MB-preparation process
            // Waits up to about 10 s for the whole DMA read to finish.
            return MbGetStatusWord(TIMEOUT_DMA_OPERATION);
        }

        /// <summary>
        /// <para>Description:</para>
        /// Verify memory with DMA support. 
        /// Area to be verified has to be preinitialized and DMA-buffer has to be started before this method is called.
        /// </summary>
        /// <param name="startAddress">Start address of the area</param>
        /// <param name="length">Length of the area</param>
        public void StartVerifyMemoryDma(uint startAddress, uint length)
        {
            _api.MBWriteMemory(startAddress, MbRegister.MB_PARAM_A, false);       //address where the data should be read from; also first destination address for the READ_FLASH_DMA with channel0

            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH, false);    //number of bytes to read in DMA-mode
            _api.MBWriteMemory(MbCommands.VERIFY_FLASH_DMA, MbRegister.MB_COMMAND_WORD, false);

            //now start DMA transfer after MB-preparation process
            MbGetControlWord();       //wait until MB executes the command
        }

        /// <summary>
        /// <para>Description:</para>
        /// Write flash memory with DMA support. Maximum data length to be verified is 1KB.
        /// </summary>
        /// <param name="areaStartAddress">Start address of the area</param>
        /// <param name="areaLength">Area length in Bytes</param>
        /// <param name="timeout">Timeout of the flash app in msec</param>
        /// <param name="appCmd">Flash-App Command</param>
        /// <param name="dataBufferStartInRam">Start address inside the RAM from where flash app loads the variables</param>
        /// <param name="dataBufferLength">Length of the RAM memory starting from the start address</param>
        public void StartWriteFlashDma(uint areaStartAddress, uint areaLength, uint timeout, byte appCmd, uint dataBufferStartInRam, uint dataBufferLength)
        {
            _api.MBWriteMemory(appCmd, MbRegister.MB_APP_CMD, false);
            _api.MBWriteMemory(timeout, MbRegister.MB_APP_TIMEOUT, false);
            _api.MBWriteMemory(dataBufferStartInRam, MbRegister.MB_DATA_START, false);
            _api.MBWriteMemory(dataBufferLength, MbRegister.MB_DATABUF_LEN, false);

            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A, false);           //address where the data should be stored
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH, false);                       //number of bytes to program
            // The command word is written last. By then all flash-app and area settings are in
            // place for the MB to read.
            _api.MBWriteMemory(MbCommands.WRITE_FLASH_DMA, MbRegister.MB_COMMAND_WORD, false);

            //now start DMA transfer after MB-preparation process
            MbGetControlWord();       //wait until MB executes the command
        }

        /// <summary>
        /// <para>Description:</para>
        /// Execute CCOB command.
        /// </summary>
        /// <param name="flashCmd">Flashmemory command to execute</param>
        /// <param name="flashPrmCount">Number of flashmemory command parameters</param>
        /// <param name="timeout">CCOB execution will halt with error after this time impression</param>
        /// <param name="globalAddress">[23:0] they are interpreted in accordance to their affiliation</param>
        /// <param name="data0">Data0</param>
        /// <param name="data1">Data1</param>
        /// <param name="data2">Data2</param>
        /// <param name="data3">Data3</param>
        public MbApiResponse ExecuteCCOB(byte flashCmd, byte flashPrmCount, uint timeout, uint globalAddress = 0, 
            ushort data0 = 0, ushort data1 = 0, ushort data2 = 0, ushort data3 = 0)
        {
            MbApiResponse ret = new MbApiResponse();
            ret.Fail = false;

            _api.MBWriteMemory(flashCmd, MbRegister.MB_APP_CMD, false);
            _api.MBWriteMemory(flashPrmCount, MbRegister.MB_APP_PRM, false);
            _api.MBWriteMemory(timeout, MbRegister.MB_APP_TIMEOUT, false);

            _api.MBWriteMemory(globalAddress, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(data0, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(data1, MbRegister.MB_PARAM_C, false);
            _api.MBWriteMemory(data2, MbRegister.MB_PARAM_D, false);
            _api.MBWriteMemory(data3, MbRegister.MB_PARAM_E, false);

            _api.MBWriteMemory(MbCommands.EXEC_CCOB, MbRegister.MB_COMMAND_WORD, false);
            // Waits as long as the timeout given to the flash app.
            ret.Fail = MbGetStatusWord(timeout) != 0;

            // Device data is read even when the command succeeds, and only its low byte is kept.
            ret.ResponseValue = (byte)_api.MBReadMemory(MbRegister.MB_DEVICE_DATA, false);

            return ret;
        }
    }
}
