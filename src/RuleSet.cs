/*
 * Three rule sets, from Conservative through Aggressive to Experimental.
 */
namespace AlreTro
{
    public enum RuleSet
    {
        Conservative,
        Aggressive,
        Experimental
    }
}
