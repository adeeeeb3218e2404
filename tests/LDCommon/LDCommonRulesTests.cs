/*
 * Exercises three LDCommon building blocks: a named, timed, exclusive lock; a JSON status
 * container that reports batched and single changes; and a tree of Leaf nodes whose children point
 * back to their parent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests.LDCommon
{
    public class LDCommonRulesTests
    {
        [Fact]
        public void SingleAccessResourceTimesOutWhileAnotherHolderKeepsIt()
        {
            // A GUID suffix keeps this name from clashing with any other holder.
            string name = "CalHistoryLogAccess-" + Guid.NewGuid().ToString("N");
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // LongRunning gives the holder its own thread, so the lock stays held while the
                // test thread tries to take it.
                Task holder = Task.Factory.StartNew(() =>
                {
                    using (new SingleAccessResource(1000, name))
                    {
                        held.Set();
                        // The wait has a time limit so the holder ends even if the test fails
                        // before release.
                        release.Wait(5000);
                    }
                }, TaskCreationOptions.LongRunning);

                Assert.True(held.Wait(5000));
                // A second caller with a 100 ms timeout gives up with a TimeoutException while the
                // first still holds the name.
                Assert.Throws<TimeoutException>(() => new SingleAccessResource(100, name));

                release.Set();
                holder.Wait(5000);
                // Once the holder has released it, the same name can be taken again.
                using (new SingleAccessResource(1000, name))
                {
                }
            }
        }

        [Fact]
        public void MeterStatusMergedIntoAMountIsReportedOnceAndSingleChangesEachTime()
        {
            // The meter's status arrives as one JSON batch (JsonMount.SetStatus over BatchJsonObject).
            var mount = new JsonMount();
            int reports = 0;
            mount.StatusUpdated += (s, e) => reports++;

            // Three keys, one of them nested, arrive together and raise a single report.
            mount.SetStatus(JObject.Parse("{\"a\":1,\"b\":2,\"c\":{\"d\":3}}"));
            Assert.Equal(1, reports);
            Assert.Equal(3, (int)mount.Status["c"]["d"]);

            // A single value changed afterwards raises its own report.
            mount.Status["a"] = 5;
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

            // A root node has no parent. Adding a node to a Branch sets that child's Parent, two
            // levels deep here.
            Assert.Null(measurements.Parent);
            Assert.Same(first, avg.Parent);
            Assert.Equal("Measurements", avg.Parent.Parent.Caption);
        }
    }
}
