/*
 * Lists the target scripting runtime: Undefined, Il2Cpp or Mono.
 */
namespace AlreTro
{
    public enum DotnetRuntime
    {
        Undefined,
        Il2Cpp,
        Mono
    }
}
