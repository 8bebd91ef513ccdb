using Xunit;

namespace Tests
{
    /// <summary>In-process tests share the mod's statics: they run one at a time.</summary>
    [CollectionDefinition("InProcess", DisableParallelization = true)]
    public sealed class InProcessCollection { }
}
