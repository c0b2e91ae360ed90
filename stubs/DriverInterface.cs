// Stand-in for the programmer host's driver interface: the operation types a driver hands to the
// host, the data slices the host passes them, the operation queue and the attributes that describe
// a driver's settings to the host.
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public class DriverValidationError
    {
    }

    public interface IOperation
    {
        bool Enabled { get; }

        string Name { get; }

        bool ModifiesDevice { get; }

        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }

        long MemoryMapOffset { get; }
    }

    /// <summary>
    /// Consecutive slices of a region's image data.
    /// </summary>
    public interface IMultiSlice
    {
        long NumberOfSlices { get; }

        byte[] Data { get; }

        long Length { get; }
    }

    /// <summary>
    /// An operation that takes image data: program or verify.
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);

        void EndRange(int[] rangeCrc);
    }

    /// <summary>
    /// An operation that gives data: read.
    /// </summary>
    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void Read(IMultiSlice dataSlice);

        void EndRange(int[] rangeCrc);
    }

    public enum ExecutionFlowType { Process, Slimload }

    public enum DriverOperationType { PreRegion, PreRegionProcess, RegionProcess, RegionVerify, RegionRead }

    /// <summary>
    /// One step of a run: an operation, or a region operation over the given region indexes.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }

        public IRun Operation { get; }

        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public enum ConfigurationAccess { RW, Advanced, UserAdvanced }

    public enum ConfigurationPresentation { Visible }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description = null,
            ConfigurationPresentation presentation = ConfigurationPresentation.Visible)
        {
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, string family)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string family)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string name, string description, Type selection)
        {
        }
    }
}

namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    /// <summary>
    /// Bytes that the host writes into the image at the given address before a run.
    /// </summary>
    public class ImageSpecialFeature
    {
        public ImageSpecialFeature(byte[] data, long address, int length)
        {
            Data = data;
            Address = address;
            Length = length;
        }

        public byte[] Data { get; }

        public long Address { get; }

        public int Length { get; }
    }
}
