// Stand-in for the programmer host's driver base: a memory region, its geometry and its
// operations.
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, long firstSlice, byte blankState,
            long writeGranularity, bool readOnly, long memoryMapOffset, IDictionary<string, string> features)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
            BlankState = blankState;
            MemoryMapOffset = memoryMapOffset;
            Features = features;
        }

        public string Name { get; }

        public long NumberOfSlices { get; }

        public long SliceSizeBytes { get; }

        public byte BlankState { get; }

        public long MemoryMapOffset { get; }

        public IDictionary<string, string> Features { get; }

        public List<IOperation> Operations { get; } = new List<IOperation>();
    }
}
