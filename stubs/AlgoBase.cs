// Stand-in for the programmer host's driver framework: the driver base class BaseAlgo and the
// enums and small classes its properties take. Only the members the driver, the example host and
// the tests use.
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase
{
    public enum DriverFamilyFlag { S12Z }

    public enum DriverReleaseStatus { Design }

    public enum ManufacturerList { Obsaria }

    public enum VoltageLevels { Voltage_3V3_0V0 }

    public enum JobProgVerifyProcess { Reprogram = 0, VerifyAnyway = 1 }

    public enum JobBceProcess { BlankcheckAndEraseIfNecessary = 4 }

    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
        }
    }

    public class AlgoPerformance
    {
    }

    /// <summary>
    /// Base of every driver: its description, its settings, its operation lists and its memory
    /// regions, which the host reads after Init().
    /// </summary>
    public abstract class BaseAlgo
    {
        public DriverFamilyFlag FamilyFlag { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public uint DeviceId { get; set; }
        public string MemorySize { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int PageSize { get; set; }
        public ulong DriverId { get; set; }
        public string[] PinResourceFilter { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public JobProgVerifyProcess JobProcessEnum { get; set; }
        public JobBceProcess JobBceProcessEnum { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public AlgoPerformance AlgoPerformance { get; set; }
        public string FootNotes { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }

        public int DutId { get; set; }
        public IAlgoFpgaApi FpgaApi { get; set; }

        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public abstract void Init();

        public abstract bool DoContinuityTest();

        public abstract bool DoEmptySocketTest();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string Put(string cmd);

        public abstract string CollectDeviceInfo();

        /// <summary>
        /// One id: the device id above the algorithm type, the version and the flavor, a byte each.
        /// </summary>
        protected ulong CalculateDriverId(uint deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((ulong)deviceId << 24) | (ulong)(byte)algoTypeVersion << 16 | (ulong)(byte)version << 8 | (byte)algoFlavor;
        }

        protected List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        private static List<string> SplitList(string list)
        {
            return list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>
        /// Runs Validate of every operation in the lists; true when any of them reported.
        /// </summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] lists)
        {
            var reported = false;
            foreach (var operation in lists.SelectMany(list => list))
            {
                reported |= operation.Validate(errors);
            }

            return reported;
        }
    }
}
