/*
 * Three stub modes: None, IfNotUsed and Force.
 */
namespace AlreTro
{
    public enum StubAction
    {
        None,
        IfNotUsed,
        Force,
    }
}
