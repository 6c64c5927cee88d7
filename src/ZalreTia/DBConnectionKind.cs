/*
 * Source kinds chosen by configuration; Invalid makes Program exit with 1.
 */
namespace ZalreTia
{
    enum DBConnectionKind
    {
        Invalid = -1,
        SQLServer = 0,
        Odbc = 1,
        GenesisApi = 2
    }
}
