/*
 * Places the SQLite database as localdata/SQLiteData.db inside the same "BrivaVo Connect" folder
 * under local app data.
 */
using System.IO;

using print = BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer;

class SQLiteAccessorInitializer : ISQLiteAccessorInitializer
{
  public string GetFolderPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/localdata");
  public string GetDBFileName() => "SQLiteData.db";
}
