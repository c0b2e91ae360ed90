/*
 * Holds per-DUT settings shared by the S12Z operations: identifiers, timeouts, flash geometry,
 * register lists, a flash driver image and the BDM design that runs commands. The constructor
 * leaves references null and numbers zero. Callers must therefore assign AlgoBdmDesignS12Z before
 * any operation uses it.
 */
using System;

namespace AlgoObsariaS12Z
{
    public class Register
    {
        public uint Address { get; }
        /// <summary>
        /// Only Value can change after construction; Address and Mask are fixed.
        /// </summary>
        public byte Value { get; set; }

        public byte Mask { get; }

        public Register(uint address, byte value, byte mask)
        {
            Address = address;
            Value = value;
            Mask = mask;
        }
    }

    public class FlashDriver
    {
        public byte[] App;

        public uint DataBufferAddress;

        public uint DataBufferLength;

        public FlashDriver(byte[] app, uint dataBufferAddress, uint dataBufferLength)
        {
            App = app;
            DataBufferAddress = dataBufferAddress;
            DataBufferLength = dataBufferLength;
        }
    }

    [Serializable]
    public class S12ZParms
    {
        public int DutId { get; set; }
        public int JobProcess { get; set; }
        public int JobBceProcess { get; set; }

        public bool IsDebug { get; set; }
        public uint BdmInitIrcFrequency { get; set; }
        public FlashDriver FlashDriver { get; set; }
        public Register[] RegisterSettings { get; set; }
        public Register[] RegisterCheckings { get; set; }
        public uint EraseTimeout { get; set; }
        public uint ProgramTimeout { get; set; }
        public AlgoS12Z AlgoRef { get; set; }
        /// <summary>
        /// The constructor does not set the flash geometry values, so they stay zero until
        /// assigned.
        /// </summary>
        public uint FlashPageSize { get; set; }
        public uint FlashStartAddress { get; set; }
        public uint FlashSize { get; set; }
        public uint EepromSize { get; set; }

        /// <summary>
        /// A public field rather than a property. It runs CCOB commands and reads flash for the
        /// operations and helpers.
        /// </summary>
        public AlgoBdmDesignObsariaS12Z.AlgoBdmDesignS12Z AlgoBdmDesignS12Z;

        public S12ZParms()
        {
            this.AlgoRef = null;

            this.AlgoBdmDesignS12Z = null;
            this.DutId = 0;
            this.JobProcess = 0;
            this.JobBceProcess = 0;
            this.IsDebug = false;
            this.BdmInitIrcFrequency = 0;
            this.FlashDriver = null;
            this.RegisterSettings = null;
            this.RegisterCheckings = null;
            this.EraseTimeout = 0;
            this.ProgramTimeout = 0;
        }
    }
}
