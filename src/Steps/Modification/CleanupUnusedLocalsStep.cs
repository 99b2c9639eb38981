/*
 * Only ties this step to its feature flag; it adds no processing of its own beyond what it
 * inherits from BaseMethodModificationStep.
 */
namespace AlreTro.Steps.Modification
{
	// 002: Find local variables that are never written
	// These are easy. We can just remove them outright.
	// ~40% of methods contain locals. We want to get rid of them all!

	// In Debug, we end up with a local every time we do something
	// like:     string s = 10.ToString();
	// and never use it. Turns out...

	public class CleanupUnusedLocalsStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.CleanupUnusedLocals;
	}
}
