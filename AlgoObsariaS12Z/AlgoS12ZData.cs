/*
 * Holds part ID, IRC trim value and secure flag, shared between the driver and the operations
 * given this object. Init links the owning driver and clears the values; CollectDeviceInfo treats
 * zero as "not present".
 */
namespace AlgoObsariaS12Z
{
    public class AlgoS12ZData
    {
        public AlgoS12Z Ref;

        public AlgoS12ZData()
        {
            IsInitialized = false;
            Ref = null;
        }

        public bool IsInitialized { get; set; }
        public uint PartId { get; set; }
        public ushort IrcTrimValue { get; set; }
        public bool DeviceSecured { get; set; }

        public void Init(AlgoS12Z classRef)
        {
            Ref = classRef;
            Reset();
            IsInitialized = true;
        }

        public void Reset()
        {
            PartId = 0;
            IrcTrimValue = 0;
            DeviceSecured = false;
        }
    }
}
