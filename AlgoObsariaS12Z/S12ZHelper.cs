using AlgoFoundation;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaS12Z
{
    public class S12ZHelper
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both debug writers have empty bodies, so calls to them produce no output.
        /// </summary>
        public static void WriteDebugLine(string format, params object[] args)
        {
        }

        public static void WriteDebugTextAndBuffer(string format, byte[] buffer, params object[] args)
        {
        }

        /// <summary>
        /// Logs the bytes as hex, 32 bytes per line and at most 128 bytes in total. With
        /// headerFirst set, the first 4 bytes get a line of their own and the count then restarts.
        /// A null buffer logs startText only.
        /// </summary>
        public static void WriteBufferToLogFile(string startText, byte[] buffer, bool headerFirst = false)
        {
            int count = 0;
            var outStr = new System.Text.StringBuilder();

            outStr.Append(startText);

            if (buffer != null)
            {
                foreach (byte t in buffer)
                {
                    outStr.Append($"{t:X2} ");
                    count++;

                    // After the header line resets the count, the 128-byte limit counts from the
                    // end of the header, so up to 132 bytes can be logged.
                    if (headerFirst && count == 4)
                    {
                        Logger.Info(outStr.ToString());
                        outStr = new System.Text.StringBuilder();

                        headerFirst = false;
                        count = 0;
                    }
                    else if (count % 32 == 0)
                    {
                        Logger.Info(outStr.ToString());
                        outStr = new System.Text.StringBuilder();
                    }

                    if (count >= 128)
                    {
                        break;
                    }
                }
            }

            // Writes out a partial last line. If the count ends on an exact multiple of 32, that
            // line was already logged. A null or empty buffer logs startText alone.
            if (count % 32 != 0 || buffer == null || buffer.Length == 0)
            {
                Logger.Info(outStr.ToString());
            }
        }

        /// <summary>
        /// Throws if buffer is null. Example: {0x1A, 0x02} with prefix "0x" gives "0x1A0x02".
        /// </summary>
        public static string ConvertByteArrayToString(byte[] buffer, string prefix = "")
        {
            var outStr = new System.Text.StringBuilder();

            foreach (byte t in buffer)
            {
                outStr.Append($"{prefix}{t:X2}");
            }

            return outStr.ToString();
        }

        /// <summary>
        /// Gives uppercase hex with no separators, for example "1A02".
        /// </summary>
        public static string ConvertByteArrayToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Creates a uint value from a specific byte array.
        /// </summary>
        /// <param name="array">Byte array.</param>
        /// <param name="offset">Offset of data to put in the uint.</param>
        /// <returns>Created uint value.</returns>
        public static uint UintFromByteArray(byte[] array, uint offset)
        {
            // Little-endian: the byte at offset is the least significant. Example: 78 56 34 12
            // gives 0x12345678. Needs offset + 4 <= length.
            return array[offset + 0]
                + ((uint)array[offset + 1] << 8)
                + ((uint)array[offset + 2] << 16)
                + ((uint)array[offset + 3] << 24);
        }

        /// <summary>
        /// Creates a uint value from a specific byte array handling data being in Big-Endian format.
        /// </summary>
        /// <param name="array">Byte array.</param>
        /// <param name="offset">Offset of data to put in the uint.</param>
        /// <returns>Created uint value.</returns>
        public static uint UintFromByteArrayBigEndian(byte[] array, uint offset)
        {
            // Big-endian: 12 34 56 78 gives 0x12345678.
            return ((uint)array[offset + 0] << 24)
                + ((uint)array[offset + 1] << 16)
                + ((uint)array[offset + 2] << 8)
                + array[offset + 3];
        }

        /// <summary>
        /// Puts a uint value into a specific byte array.
        /// </summary>
        /// <param name="uintValue">Uint value.</param>
        /// <param name="byteArray">Byte array.</param>
        /// <param name="offset">Offset where to put the uint into the byte array.</param>
        /// <returns>Byte array with the uint value.</returns>
        public static byte[] ByteArrayFromUint(uint uintValue, ref byte[] byteArray, uint offset = 0)
        {
            // The check is done in uint, so a large offset that wraps past uint range is not
            // caught here and fails at the index instead.
            if (byteArray.Length < (offset + 4))
            {
                throw new ViperException(ErrorCodes.IOSizeNotCorrect, "Result byte array too short for uint value.");
            }

            byteArray[offset + 0] = (byte)(uintValue & 0xFF);
            byteArray[offset + 1] = (byte)((uintValue >> 8) & 0xFF);
            byteArray[offset + 2] = (byte)((uintValue >> 16) & 0xFF);
            byteArray[offset + 3] = (byte)((uintValue >> 24) & 0xFF);

            return byteArray;
        }

        /// <summary>
        /// Puts a uint value into a specific byte array handling data being in Big-Endian format.
        /// </summary>
        /// <param name="uintValue">Uint value.</param>
        /// <param name="byteArray">Byte array.</param>
        /// <param name="offset">Offset where to put the uint into the byte array.</param>
        /// <returns>Byte array with the uint value.</returns>
        public static byte[] ByteArrayFromUintBigEndian(uint uintValue, ref byte[] byteArray, int offset = 0)
        {
            // Here offset is int, unlike the little-endian overload.
            if (byteArray.Length < (offset + 4))
            {
                throw new ViperException(ErrorCodes.IOSizeNotCorrect, "Result byte array too short for uint value.");
            }

            byteArray[offset + 3] = (byte)(uintValue & 0xFF);
            byteArray[offset + 2] = (byte)((uintValue >> 8) & 0xFF);
            byteArray[offset + 1] = (byte)((uintValue >> 16) & 0xFF);
            byteArray[offset + 0] = (byte)((uintValue >> 24) & 0xFF);

            return byteArray;
        }

        /// <summary>
        /// Blank-checks the Config Fields by checking the function phrase.
        /// </summary>
        /// <param name="parms">S12Z Algorithm parameters.</param>
        /// <returns>True if blank.</returns>
        public static bool BlankCheckConfigFieldPhrase(S12ZParms parms)
        {
            // The field counts as blank only if the first dword is erased (0xFFFFFFFF) and the
            // next dword equals the unsecured FSEC blank value. The second read is skipped once
            // the first dword fails.
            bool returnValue = true;
            uint data = 0;
            // ReadDword returns nonzero on failure. A read failure throws instead of reporting the
            // field as not blank.
            if (parms.AlgoBdmDesignS12Z.ReadDword(ref data, S12ZConst.S12Z_FLASH_CONFIG_FIELD_START_ADDRESS) != 0)
            {
                throw new ViperException(ErrorCodes.CmndFailedExecution, $"DUT {parms.DutId}: Failed to read address 0x{S12ZConst.S12Z_FLASH_CONFIG_FIELD_START_ADDRESS:X8}.");
            }

            returnValue = returnValue && (data == S12ZConst.S12Z_FLASH_BLANK_DWORD);

            if (returnValue)
            {
                if (parms.AlgoBdmDesignS12Z.ReadDword(ref data, S12ZConst.S12Z_FLASH_CONFIG_FIELD_START_ADDRESS + 4) != 0)
                {
                    throw new ViperException(ErrorCodes.CmndFailedExecution, $"DUT {parms.DutId}: Failed to read address 0x{S12ZConst.S12Z_FLASH_CONFIG_FIELD_START_ADDRESS + 4:X8}.");
                }

                returnValue = returnValue && (data == S12ZConst.S12Z_FSEC_BLANK_STATE);
            }

            return returnValue;
        }
    }
}
