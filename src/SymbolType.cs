/*
 * Debug symbol formats: Mono's MDB or PDB.
 */
namespace AlreTro
{
    public enum SymbolType
    {
        Mdb,
        Pdb
    }
}
