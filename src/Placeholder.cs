namespace AlreTro.Modification.Extensions
{
}

namespace AlreTro.Steps.Modification
{
}
