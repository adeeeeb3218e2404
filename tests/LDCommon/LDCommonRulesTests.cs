using System;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests.LDCommon
{
    public class LDCommonRulesTests
    {
        [Fact]
        public void ResourceStringsResolveByKeyAndTakeTheirArguments()
        {
            // G4's Lang.Get reads keys through the ResourceManager; a missing key gives null there.
            Assert.Equal("Save file", Resources.ResourceManager.GetString("GIDS_SAVE_FILE"));
            Assert.Equal(Resources.GIDS_SAVE_FILE, Resources.ResourceManager.GetString(nameof(Resources.GIDS_SAVE_FILE)));

            string text = string.Format(Resources.GIDS_SETUPMGR_UNSAVED_CHANGES, "a.pro", "b.pro");
            Assert.Contains("a.pro", text);
            Assert.Contains("b.pro", text);
        }

        [Fact]
        public void SingleAccessResourceTimesOutWhileAnotherHolderKeepsIt()
        {
            string name = "CalHistoryLogAccess-" + Guid.NewGuid().ToString("N");
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                Task holder = Task.Factory.StartNew(() =>
                {
                    using (new SingleAccessResource(1000, name))
                    {
                        held.Set();
                        release.Wait(5000);
                    }
                }, TaskCreationOptions.LongRunning);

                Assert.True(held.Wait(5000));
                Assert.Throws<TimeoutException>(() => new SingleAccessResource(100, name));

                release.Set();
                holder.Wait(5000);
                using (new SingleAccessResource(1000, name))
                {
                }
            }
        }

        [Fact]
        public void BatchJsonObjectReportsAMergeOnceAndSingleChangesEachTime()
        {
            var status = new BatchJsonObject();
            int reports = 0;
            status.SupressableChanged += (s, e) => reports++;

            status.Merge(JObject.Parse("{\"a\":1,\"b\":2,\"c\":{\"d\":3}}"), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Union });
            Assert.Equal(0, reports);
            status.BroadcastChanged();
            Assert.Equal(1, reports);
            Assert.Equal(3, (int)status["c"]["d"]);

            status["a"] = 5;
            Assert.Equal(2, reports);

            status.Dispose();
            status["b"] = 6;
            status.BroadcastChanged();
            Assert.Equal(2, reports);
        }

        [Fact]
        public void LeafChildrenKnowTheirParent()
        {
            // FftFileViewModel finds a plot's data set through node.Parent and node.Parent.Parent.
            var measurements = new Leaf { Caption = "Measurements" };
            var first = new Leaf { Caption = "Measurement 1" };
            var avg = new Leaf { Caption = "LZSavg" };
            measurements.Branch.Add(first);
            first.Branch.Add(avg);

            Assert.Null(measurements.Parent);
            Assert.Same(first, avg.Parent);
            Assert.Equal("Measurements", avg.Parent.Parent.Caption);

            first.Branch.Clear();
            Assert.Null(avg.Parent);
        }

        [Fact]
        public void StatusTextHeldAsObjectIsEditedAsText()
        {
            // MeterViewModel trims the connection string shown in the status list, held as object.
            object value = "HLD;USB;1234;5678;x";
            value = value.Remove(0, value.IndexOf("USB"));
            value = value.Remove(value.LastIndexOf(";"));
            value = value.Replace(";", ", ");
            value = value.TrimEnd(',', '.', ' ');
            Assert.Equal("USB, 1234, 5678", value);
        }

        [Fact]
        public void FullExceptionStringStopsAtTheDepthGiven()
        {
            var ex = new InvalidOperationException("outer", new ArgumentException("middle", new Exception("inner")));
            string two = ex.ToFullExceptionString(2);
            Assert.Contains("outer", two);
            Assert.Contains("middle", two);
            Assert.DoesNotContain("inner", two);
            Assert.Contains("inner", ex.ToFullExceptionString(int.MaxValue));
        }
    }
}
