/*
 * Contract that maps a database file name to a path.
 */
namespace BinderApp.data
{
    public interface ISQLite
    {
        string GetDatabasePath(string fileName);
    }
}
