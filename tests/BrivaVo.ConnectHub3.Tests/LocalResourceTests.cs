/*
 * Runs the app's SQLite accessor through a whole create, read, update and delete cycle on a table
 * of the test's own. Row builds each row, key or column list as a ResourceList of TEXT resources.
 * The table is initialized twice, two rows are inserted, one is updated and read back, and that
 * row is then deleted. A write to a table that was never initialized is expected to fail.
 */
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Maui.Models;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share its fixture and never run in parallel with each
    /// other, so they can use the one app and its database.
    /// </summary>
    [Collection("App")]
    public class LocalResourceTests
    {
        /// <summary>
        /// Adds one TEXT resource per (title, data) pair, keeping their order. With no pairs the
        /// list is empty, and ReadData treats an empty list as no filter: it returns every row.
        /// </summary>
        private static ResourceList Row(params (string title, object data)[] columns)
        {
            var list = new ResourceList();
            foreach (var (title, data) in columns)
            {
                list.Data.Add(new ResourceList.Resource { Title = title, DataType = "TEXT", Data = data });
            }
            return list;
        }

        [Fact]
        public async Task SQLiteAccessorCreatesReadsUpdatesAndDeletesAsTheSigninTableDoes()
        {
            // The app's database, in a table of this test's own.
            var accessor = DIContainer.SQLiteAccessorInstance();
            const string table = "SigninInfoTest";
            Assert.True(await accessor.Initialize(table, Row(("ID", "")), Row(("Password", ""))));
            Assert.True(await accessor.Initialize(table, Row(("ID", "")), Row(("Password", ""))));   // exists: kept
            Assert.True(await accessor.CreateData(table, Row(("ID", "a@example.com"), ("Password", "p1"))));
            // The quote and SQL text must be stored as plain data. After the other row is deleted,
            // the read below gets this value back unchanged from a table that still exists.
            Assert.True(await accessor.CreateData(table, Row(("ID", "b'; DROP TABLE SigninInfoTest;--"), ("Password", "p2"))));

            Assert.True(await accessor.UpdateData(table, Row(("ID", "a@example.com")), Row(("Password", "p3"))));
            var all = await accessor.ReadData(table, new ResourceList());
            var one = await accessor.ReadData(table, Row(("ID", "a@example.com")));
            Assert.Equal(2, all.Count);
            Assert.Equal("p3", one.Single().Data.Find(x => x.Title == "Password").Data);

            Assert.True(await accessor.DeleteData(table, Row(("ID", "a@example.com"))));
            Assert.Equal("b'; DROP TABLE SigninInfoTest;--", (await accessor.ReadData(table, new ResourceList())).Single().Data.Find(x => x.Title == "ID").Data);
            Assert.False(await accessor.CreateData("NoSuchTable", Row(("ID", "x"))));
        }
    }
}
