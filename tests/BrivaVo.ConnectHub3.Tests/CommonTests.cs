using System.Collections.Specialized;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class CommonTests
    {
        [Fact]
        public void JsonParserAnswersNullInsteadOfThrowingOnBadInput()
        {
            Assert.Null(JsonParser.FromObject<JObject>("{ not json"));
            Assert.Null(JsonParser.FromObject<JObject>((object)null));
            Assert.Null(JsonParser.DeserializeObject<JObject>(string.Empty));
            Assert.Null(JsonParser.ToObject<int?>(new JValue("abc")));
            Assert.Null(JsonParser.ToObject<string>(null));
            // A string is parsed as JSON, any other object converted.
            Assert.Equal(3, "{\"a\":3}".FromObject<JObject>()["a"].Value<int>());
            Assert.Equal("x", JsonParser.FromObject<JObject>(new { b = "x" })["b"].Value<string>());
        }

        [Fact]
        public void PrinterModelRoutesTheReplyToTheWaitingRequest()
        {
            var sent = new List<SocketCommand>();
            var model = new TestPrinterModel("M1", "1.0", "usb1", c => { sent.Add(c); return true; }, null, null);
            var results = new List<bool>();

            Assert.True(model.Request(new JObject { ["value"] = new JObject { ["cmd"] = 1 } }, (ok, details) => results.Add(ok)));
            Assert.False(model.Request(new JObject()));                       // not taken by the plug-in
            model.ProcessSocketCommand(new SocketCommand { protcol = "udp", data = new JObject { ["result"] = true } });
            Assert.Empty(results);                                            // other protocol: not the reply
            model.ProcessSocketCommand(new SocketCommand { protcol = "remote", data = new JObject { ["result"] = false } });

            Assert.Single(sent);
            Assert.Equal(new[] { false }, results);
            Assert.True(model.SetPort("usb2"));
            Assert.False(model.SetPort("usb2"));
        }

        [Fact]
        public void ObservableDictionaryRaisesChangesWithKeyValuePairs()
        {
            var dictionary = new ObservableDictionary<string, string>();
            var events = new List<NotifyCollectionChangedEventArgs>();
            var addedKeys = new List<string>();
            dictionary.CollectionChanged += (s, e) =>
            {
                events.Add(e);
                // As EventScheduler reads the new printer back.
                if (e.Action == NotifyCollectionChangedAction.Add) { addedKeys.Add(dictionary.GetKeyFromIndex(e.NewStartingIndex)); }
            };

            dictionary.Add("a", "1");
            dictionary["b"] = "2";
            dictionary["a"] = "3";
            Assert.True(dictionary.Remove("b"));
            Assert.False(dictionary.Remove("b"));

            Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Remove },
                events.Select(e => e.Action));
            Assert.Equal(new[] { "a", "b" }, addedKeys);
            Assert.Equal("b", ((ObservableKeyValuePair<string, string>)events[1].NewItems[0]).Key);
            Assert.Null(dictionary.GetKeyFromIndex(5));
            Assert.Throws<ArgumentException>(() => dictionary.Add("a", "4"));
            Assert.True(dictionary.TryGetValue("a", out var value) && value == "3");
            Assert.Equal(new[] { "a" }, ((IDictionary<string, string>)dictionary).Keys);
        }
    }
}
