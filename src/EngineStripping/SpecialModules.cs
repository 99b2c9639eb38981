/*
 * Assembly names of the engine modules tied to the features in EngineStrippingFlags. The analytics
 * and performance reporting names also appear as literals in EngineModuleResolver.
 */
namespace AlreTro.EngineStripping
{
    internal static class SpecialModules
    {
        public const string AnalyticsAssemblyName = "UnityEngine.UnityAnalyticsModule";
        public const string PerformanceReportingAssemblyName = "UnityEngine.PerformanceReportingModule";
        public const string UnityConnectAssemblyName = "UnityEngine.UnityConnectModule";
        public const string CrashReportingAssemblyName = "UnityEngine.CrashReportingModule";
        public const string VRAssemblyName = "UnityEngine.VRModule";
    }
}
