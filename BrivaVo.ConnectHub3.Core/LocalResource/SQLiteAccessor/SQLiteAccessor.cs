/*
 * Maps the accessor calls onto SQLite statements: Initialize, CreateData, UpdateData and
 * DeleteData build SQL text and hand it to Execute, while ReadData runs its own SELECT. Every
 * statement opens a fresh connection and holds a one-slot semaphore while it runs, so only one
 * statement uses the file at a time. Value parameters are named $v0, $v1… and key parameters $k0,
 * $k1… by Where, so the two sets never collide in one command. Errors are logged and returned as
 * false, or as the rows read so far, instead of being thrown.
 */
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using Microsoft.Data.Sqlite;

namespace BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor
{
    /// <summary>
    /// ILocalResourceAccessor over a local SQLite file. Table and column names come from the
    /// callers' constants; values always go in as parameters.
    /// </summary>
    public class SQLiteAccessor : LocalResourceAccessor
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private readonly string _connectionString;

        public SQLiteAccessor(ISQLiteAccessorInitializer initializer) : base(initializer.GetFolderPath(), initializer.GetDBFileName())
        {
            // FilePath is built by the base class from the folder and file name; with pooling off,
            // each disposed connection really closes the file.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = FilePath, Pooling = false }.ToString();
        }

        public override Task<bool> Initialize(string table, ResourceList keyList, ResourceList createList)
        {
            // Key columns come first, then the others, each as a quoted name plus its declared
            // type; keys {id INTEGER} and create {name TEXT} give "id" INTEGER, "name" TEXT,
            // PRIMARY KEY ("id").
            var columns = keyList.Data.Select(x => $"\"{x.Title}\" {x.DataType}")
                .Concat(createList.Data.Select(x => $"\"{x.Title}\" {x.DataType}"));
            // No keys means no PRIMARY KEY clause; several keys make a composite key in their list
            // order.
            string primaryKey = keyList.Data.Count == 0 ? string.Empty : $", PRIMARY KEY ({string.Join(", ", keyList.Data.Select(x => $"\"{x.Title}\""))})";
            // An empty ResourceList binds no parameters, since the statement has none.
            return Execute($"CREATE TABLE IF NOT EXISTS \"{table}\" ({string.Join(", ", columns)}{primaryKey})", new ResourceList());
        }

        public override async Task<List<ResourceList>> ReadData(string table, ResourceList searchList)
        {
            var rows = new List<ResourceList>();
            await _semaphore.WaitAsync();
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                // An empty searchList adds no WHERE, so every row of the table is read.
                command.CommandText = $"SELECT * FROM \"{table}\"{Where(searchList, command, "k")}";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var row = new ResourceList();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Each column becomes one Resource named after the column, with its
                        // declared type name and a database NULL turned into null.
                        row.Data.Add(new ResourceList.Resource
                        {
                            Title = reader.GetName(i),
                            DataType = reader.GetDataTypeName(i),
                            Data = reader.IsDBNull(i) ? null : reader.GetValue(i),
                        });
                    }
                    rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                Utility.Log.logger.Error($"SQLite read {table}: {ex.Message}");
            }
            finally
            {
                _semaphore.Release();
            }
            // After an exception the rows read before it are still returned, so an empty list can
            // mean an empty table or a failed read.
            return rows;
        }

        public override Task<bool> CreateData(string table, ResourceList list)
        {
            string names = string.Join(", ", list.Data.Select(x => $"\"{x.Title}\""));
            // Parameters are numbered by position, so the third value is $v2, the same order
            // Execute binds them in.
            string values = string.Join(", ", list.Data.Select((x, i) => $"$v{i}"));
            return Execute($"INSERT INTO \"{table}\" ({names}) VALUES ({values})", list, "v");
        }

        public override Task<bool> UpdateData(string table, ResourceList keyList, ResourceList valueList)
        {
            // Values {name} with keys {id} give UPDATE "t" SET "name" = $v0, then Execute appends
            // WHERE "id" = $k0; an empty keyList adds no WHERE, so every row is updated.
            string sets = string.Join(", ", valueList.Data.Select((x, i) => $"\"{x.Title}\" = $v{i}"));
            return Execute($"UPDATE \"{table}\" SET {sets}", valueList, "v", keyList);
        }

        public override Task<bool> DeleteData(string table, ResourceList keyList)
        {
            // No values are bound, only the key parameters; an empty keyList adds no WHERE, so
            // every row is deleted.
            return Execute($"DELETE FROM \"{table}\"", new ResourceList(), "v", keyList);
        }

        /// <summary>
        /// Runs one statement: parameters $v0.. from values, then a WHERE clause from keys.
        /// </summary>
        private async Task<bool> Execute(string sql, ResourceList values, string prefix = "v", ResourceList keys = null)
        {
            await _semaphore.WaitAsync();
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                for (int i = 0; i < values.Data.Count; i++)
                {
                    // A null value is bound as DBNull so that SQLite stores NULL.
                    command.Parameters.AddWithValue($"${prefix}{i}", values.Data[i].Data ?? DBNull.Value);
                }
                // A null keys adds no WHERE at all; otherwise Where binds its $k parameters on
                // this same command before it runs.
                command.CommandText = sql + (keys == null ? string.Empty : Where(keys, command, "k"));
                command.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                Utility.Log.logger.Error($"SQLite: {ex.Message}");
                return false;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns text that starts with a space so it can be appended straight onto the statement.
        /// A key whose data is null is bound as NULL, and in SQL "= NULL" matches no row.
        /// </summary>
        private static string Where(ResourceList keys, SqliteCommand command, string prefix)
        {
            if (keys.Data.Count == 0)
            {
                return string.Empty;
            }
            for (int i = 0; i < keys.Data.Count; i++)
            {
                command.Parameters.AddWithValue($"${prefix}{i}", keys.Data[i].Data ?? DBNull.Value);
            }
            return " WHERE " + string.Join(" AND ", keys.Data.Select((x, i) => $"\"{x.Title}\" = ${prefix}{i}"));
        }
    }
}
