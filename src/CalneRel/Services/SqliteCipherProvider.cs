using System.Runtime.CompilerServices;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Points SQLite at SQLite3 Multiple Ciphers, which honours the <c>key</c> every connection here is
/// opened with. sqlite-net's SQLiteConnection type initializer installs the plain e_sqlite3 provider
/// (which ignores the key), so it is run first and then replaced, before any connection opens.
/// </summary>
internal static class SqliteCipherProvider
{
    [ModuleInitializer]
    internal static void Install()
    {
        RuntimeHelpers.RunClassConstructor(typeof(SQLiteConnection).TypeHandle);
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3mc());
    }
}
