using System.ComponentModel;

namespace AlgoObsariaS12Z
{
    /// <summary>
    /// Defines the Algorithm state of a feature (single, enum style)
    /// </summary>
    public enum S12ZAlgoFeatureSelection
    {
        /// <summary>
        /// The numeric values 0 and 1 are part of the contract; keep them stable.
        /// </summary>
        [Description("Disabled")]
        Disable = 0,

        [Description("Enabled")]
        Enable = 1,
    }
}
