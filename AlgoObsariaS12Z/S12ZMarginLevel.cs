/*
 * Margin levels whose ushort values become the set-read-margin command argument.
 */
namespace AlgoObsariaS12Z
{
    public enum S12ZMarginLevel : ushort
    {
        Normal = 0,
        UserMargin1 = 1,
        UserMargin0 = 2,
        FieldMargin1 = 3,
        FieldMargin0 = 4
    }
}
