/*
 * Names individual body optimizations, such as inlining and unreachable branch removal, with All
 * as the first value.
 */
namespace AlreTro
{
    public enum Feature
    {
        All,
        EmptyNonReturningMethodRemoval,
        EmptyScopeRemoval,
        UnreachableBranchRemoval,
        PlatformFixing,
        ArchitectureFixing,
        Inlining,
        InlineGetters,
        InlineSetters,
        ConstantCompareReduction,
        CleanupStrandedUnusedStores,
        CleanupEmptyBranches,
        CleanupUnusedLocals
    }
}
