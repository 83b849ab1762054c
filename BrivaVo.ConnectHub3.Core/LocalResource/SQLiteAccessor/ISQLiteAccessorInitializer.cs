/*
 * Gives the SQLite accessor the folder and file name of its database.
 */
namespace BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor
{
    public interface ISQLiteAccessorInitializer
    {
        string GetFolderPath();
        string GetDBFileName();
    }
}
