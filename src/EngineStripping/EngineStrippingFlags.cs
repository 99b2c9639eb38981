/*
 * Names five optional engine features; SpecialModules holds a matching assembly name for each one.
 */
namespace AlreTro.EngineStripping
{
    public enum EngineStrippingFlags
    {
        EnableAnalytics,
        EnablePerformanceReporting,
        EnableUnityConnect,
        EnableCrashReporting,
        EnableVR
    }
}
