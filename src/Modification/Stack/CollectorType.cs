/*
 * Four modes for the stack code: None, Dup, Skip and Collect.
 */
namespace AlreTro.Modification.Stack
{
    internal enum CollectorType
    {
        None,
        Dup,
        Skip,
        Collect,
    }
}
