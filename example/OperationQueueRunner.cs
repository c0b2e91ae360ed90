// The programmer host's part of a run: executes a driver's operation queue on the device stand-in.
// The image is the regions' bytes one after another, in the order of MemoryRegions.
using AlgoObsariaS12Z;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;

namespace ExampleHost
{
    /// <summary>
    /// Lays all memory regions end to end in one image array and drives each step of a queue
    /// against it. Region offsets are recomputed from the current MemoryRegions list on every call,
    /// so the image must follow the same order and sizes.
    /// </summary>
    public class OperationQueueRunner
    {
        private readonly AlgoS12Z _algo;
        private readonly S12ZDeviceStandIn _device;

        public OperationQueueRunner(AlgoS12Z algo, S12ZDeviceStandIn device)
        {
            _algo = algo;
            _device = device;
        }

        /// <summary>
        /// This is the offset just past the last region, which is the total of NumberOfSlices *
        /// SliceSizeBytes over all regions. For example, 4 slices of 512 bytes plus 1 slice of 256
        /// bytes gives 2304.
        /// </summary>
        public int ImageSize => RegionOffset(_algo.MemoryRegions.Count);

        /// <summary>
        /// Writes each special feature that the regions declare into the image at its address.
        /// </summary>
        public void ApplySpecialFeatures(byte[] image)
        {
            for (var index = 0; index < _algo.MemoryRegions.Count; index++)
            {
                var region = _algo.MemoryRegions[index];
                // Features are found by reflection as the public properties of type
                // ImageSpecialFeature on the region's runtime type.
                foreach (var feature in SpecialFeatures(region).Select(property => (ImageSpecialFeature)property.GetValue(region)))
                {
                    // A feature address is in the device's memory map. Subtracting MemoryMapOffset
                    // gives its place inside the region, and the region's image offset is then
                    // added. For example, a region at image offset 2048 with MemoryMapOffset
                    // 0xFE0000 and a feature at 0xFE0010 lands at 2064.
                    Array.Copy(feature.Data, 0, image, RegionOffset(index) + feature.Address - region.MemoryMapOffset, feature.Length);
                }
            }
        }

        /// <summary>
        /// Sets the special feature of that property name to the given bytes.
        /// </summary>
        public void SetSpecialFeature(string name, byte[] data)
        {
            // First throws InvalidOperationException when no region has a feature property of that
            // name. When several regions have one, the first region in list order is used.
            var region = _algo.MemoryRegions.First(r => SpecialFeatures(r).Any(property => property.Name == name));
            var property = region.GetType().GetProperty(name);
            var feature = (ImageSpecialFeature)property.GetValue(region);
            // Only the bytes change, and the old address and length are kept. ApplySpecialFeatures
            // later copies Length bytes, so data needs at least that many.
            property.SetValue(region, new ImageSpecialFeature(data, feature.Address, feature.Length));
        }

        public void Run(Queue<DriverOperation> queue, byte[] image)
        {
            // Steps run in queue order. Enumerating does not dequeue, so the queue stays intact.
            foreach (var step in queue)
            {
                // A step that carries an operation is run on its own, and its Regions are not
                // used.
                if (step.Operation != null)
                {
                    Console.WriteLine(step.Operation.Name);
                    step.Operation.Run();
                    continue;
                }

                foreach (var index in step.Regions)
                {
                    var region = _algo.MemoryRegions[index];
                    var offset = RegionOffset(index);
                    // The range operator copies the region's bytes, so the slice holds a copy of
                    // them. A read has to copy its result back into the image, while a write only
                    // passes the copy on.
                    var slice = new MultiSlice(region.NumberOfSlices, image[offset..RegionOffset(index + 1)]);
                    if (step.Type == DriverOperationType.RegionRead)
                    {
                        var read = region.Operations.OfType<IProduceDataV3>().First();
                        Console.WriteLine($"{read.Name} {region.Name}");
                        // The whole region is handled as one range from slice 0. EndRange gets
                        // null, so no range CRC is passed.
                        read.BeginRange(region, 0);
                        read.Read(slice);
                        read.EndRange(null);
                        slice.Data.CopyTo(image, offset);
                        continue;
                    }

                    // RegionProcess selects the consumer that modifies the device, and
                    // RegionVerify selects one that does not. Any other step type without an
                    // operation also reaches this point and gets the non-modifying one.
                    var consume = region.Operations.OfType<IConsumeDataV3>()
                        .First(o => o.ModifiesDevice == (step.Type == DriverOperationType.RegionProcess));
                    Console.WriteLine($"{consume.Name} {region.Name}");
                    consume.BeginRange(region, 0);
                    consume.BeginWrite(slice);
                    _device.StartWriteDmaTransfer(slice.Data);
                    consume.EndWrite(slice);
                    consume.EndRange(null);
                }
            }
        }

        private int RegionOffset(int index)
        {
            // Sums the sizes of the regions before index, so index equal to Count gives the whole
            // image size.
            return (int)_algo.MemoryRegions.Take(index).Sum(region => region.NumberOfSlices * region.SliceSizeBytes);
        }

        private static IEnumerable<System.Reflection.PropertyInfo> SpecialFeatures(MemoryRegionV4 region)
        {
            return region.GetType().GetProperties().Where(property => property.PropertyType == typeof(ImageSpecialFeature));
        }

        private class MultiSlice : IMultiSlice
        {
            public MultiSlice(long numberOfSlices, byte[] data)
            {
                NumberOfSlices = numberOfSlices;
                Data = data;
            }

            public long NumberOfSlices { get; }

            public byte[] Data { get; }

            /// <summary>
            /// Length follows Data, so it is the region's byte count.
            /// </summary>
            public long Length => Data.Length;
        }
    }
}
