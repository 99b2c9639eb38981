/*
 * Four root resolution strategies, from UltraConservative through to TypesInScenes.
 */
namespace AlreTro
{
    public enum UnityRootResolutionStrategy
    {
        UltraConservative,
        LessConservative,
        RootMonoBehaviours,
        TypesInScenes,
    }
}
