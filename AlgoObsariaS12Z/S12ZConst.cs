namespace AlgoObsariaS12Z
{
    /// <summary>
    /// This file is for defines used only in S12Z files.
    /// </summary>
    public static class S12ZConst
    {
        /// <summary>
        /// Erased Flash Byte Value
        /// </summary>
        public const byte S12Z_FLASH_BLANK_BYTE = 0xff;
        /// <summary>
        /// Erased Flash Word Value
        /// </summary>
        public const uint S12Z_FLASH_BLANK_DWORD = 0xffffffff;
        /// <summary>
        /// Unsecured Flash Word Value
        /// </summary>
        public const uint S12Z_FSEC_BLANK_STATE = 0xfffffffe;
        /// <summary>
        /// Flash Sector Size in Bytes
        /// </summary>
        public const uint S12Z_FLASH_SECTOR_SIZE = 512;
        /// <summary>
        /// Flash Phrase Size in Bytes
        /// </summary>
        public const uint S12Z_FLASH_PHRASE_SIZE = 8;
        /// <summary>
        /// EEPROM Sector Size in Bytes
        /// </summary>
        public const uint S12Z_EEPROM_SECTOR_SIZE = 4;

        /// <summary>
        /// BDCCSR values used for the debug control register. BDCCSR_MASK clears exactly the
        /// BDCCSR_UNSEC bit (0x200).
        /// </summary>
        public const ushort BDCCSR_RESET_VALUE = 0xC000;
        public const ushort BDCCSR_WORK_VALUE = 0xC600;
        public const ushort BDCCSR_ENBDC_CLKSW = 0x8400;
        public const ushort BDCCSR_MASK = 0xFDFF;
        public const ushort BDCCSR_UNSEC = 0x200;

        public const uint S12Z_PARTID_ADDRESS = 0x00000000;
        public const uint S12Z_TRIM_ADDRESS = 0x000006D8;
        /// <summary>
        /// The flash configuration field is two dwords. The FSEC dword is at +4, and
        /// BlankCheckConfigFieldPhrase reads from here.
        /// </summary>
        public const uint S12Z_FLASH_CONFIG_FIELD_START_ADDRESS = 0x00FFFE08;
        public const uint S12Z_EEPROM_START_ADDRESS = 0x00100000;
        public const uint S12Z_IFR_START_ADDRESS = 0x001FC0C0;
        /// <summary>
        /// With 64 bytes from 0x001FC0C0, the IFR region ends at 0x001FC0FF.
        /// </summary>
        public const uint S12Z_IFR_SIZE = 64U;

        #region Flash CCOB Commands
        // Flash CCOB Command List (All command versions included)
        public const byte ERASE_VERIFY_BLOCK = 0x02;
        /// <summary>
        /// Each _PRM_CNT is the number of CCOB words for its command, counting the command word
        /// itself. It is passed together with the command code to ExecuteCCOB.
        /// </summary>
        public const byte ERASE_VERIFY_BLOCK_PRM_CNT = 2;

        public const byte ERASE_VERIFY_P_SECTION = 0x03;
        public const byte ERASE_VERIFY_P_SECTION_PRM_CNT = 3;
        public const byte READ_ONCE = 0x04;
        public const byte READ_ONCE_PRM_CNT = 2;
        public const byte PROGRAM_FLASH = 0x06;
        public const byte PROGRAM_FLASH_PRM_CNT = 6;
        public const byte PROGRAM_ONCE = 0x07;
        public const byte PROGRAM_ONCE_PRM_CNT = 6;
        public const byte ERASE_ALL_BLOCKS = 0x08;
        public const byte ERASE_ALL_BLOCKS_PRM_CNT = 1;
        public const byte ERASE_P_SECTOR = 0x0A;
        public const byte ERASE_P_SECTOR_PRM_CNT = 2;
        public const byte UNSECURE_FLASH = 0x0B;
        public const byte UNSECURE_FLASH_PRM_CNT = 1;
        public const byte SET_FIELD_MARGIN = 0x0E;
        public const byte SET_FIELD_MARGIN_PRM_CNT = 3;
        public const byte PROGRAM_EE = 0x11;
        public const byte PROGRAM_EE_PRM_CNT = 6;
        public const byte ERASE_EE_SECTOR = 0x12;
        public const byte ERASE_EE_SECTOR_PRM_CNT = 2;
        #endregion

        /// <summary>
        /// Mask the bits only for FLMGSTAT1 and FLMGSTAT0
        /// </summary>
        public const byte FSTAT_MGSTAT_MASK = 0x03;


        public const uint FCCOB_ADDRESS = 0x0000038C; // X-Addr
    }
}
