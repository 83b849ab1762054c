using BrivaVo.Common.Interface;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class LocalResourceTests
    {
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
            var accessor = new TestHost().Accessor;
            Assert.True(await accessor.Initialize("SigninInfo", Row(("ID", "")), Row(("Password", ""))));
            Assert.True(await accessor.Initialize("SigninInfo", Row(("ID", "")), Row(("Password", ""))));   // exists: kept
            Assert.True(await accessor.CreateData("SigninInfo", Row(("ID", "a@example.com"), ("Password", "p1"))));
            Assert.True(await accessor.CreateData("SigninInfo", Row(("ID", "b'; DROP TABLE SigninInfo;--"), ("Password", "p2"))));

            Assert.True(await accessor.UpdateData("SigninInfo", Row(("ID", "a@example.com")), Row(("Password", "p3"))));
            var all = await accessor.ReadData("SigninInfo", new ResourceList());
            var one = await accessor.ReadData("SigninInfo", Row(("ID", "a@example.com")));
            Assert.Equal(2, all.Count);
            Assert.Equal("p3", one.Single().Data.Find(x => x.Title == "Password").Data);

            Assert.True(await accessor.DeleteData("SigninInfo", Row(("ID", "a@example.com"))));
            Assert.Equal("b'; DROP TABLE SigninInfo;--", (await accessor.ReadData("SigninInfo", new ResourceList())).Single().Data.Find(x => x.Title == "ID").Data);
            Assert.False(await accessor.CreateData("NoSuchTable", Row(("ID", "x"))));
        }
    }
}
