/*
 * Adds a lazy extension that pads a byte sequence to a minimum length.
 */
namespace AlgoObsariaS12Z
{
    public static class S12ZExtensions
    {
        public static IEnumerable<byte> AppendPadding(this IEnumerable<byte> items, int totalCount, byte paddingItem)
        {
            var count = 0;
            foreach (var item in items)
            {
                yield return item;
                count++;
            }

            // Pads only short input: 3 items with totalCount 8 add 5 bytes. Longer input is not
            // truncated.
            for (var i = count; i < totalCount; i++)
            {
                yield return paddingItem;
            }
        }
    }
}
