/*
 * Tests cover the paging, merging and data-contract transfer of WinStoreAppCollection, and the
 * rule that ties a WinStoreApp to its package. The helpers build packages with apps, line up A's
 * four apps followed by B's one, and cut pages that hold at most five entries. In the assertions,
 * both apps and their packages count against that limit, each page records the total app count,
 * and Merge takes only the next page of the same list, attaching apps to the package instances
 * already held.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using GaltaVan.Profiler;
using Xunit;

namespace GaltaVan.Tests
{
    /// <summary>
    /// Pages, merges and transfers the Windows Store app lists that cross between the profiler
    /// and the package.
    /// </summary>
    public class WinStoreAppsTests
    {
        /// <summary>
        /// One list id shared by the pages meant to belong to the same list.
        /// </summary>
        private static readonly Guid ListId = Guid.NewGuid();

        private static WinStorePackage Package(string id, params string[] appIds)
        {
            // Only the id and the values built from it matter to these tests; the other arguments
            // are left null, false or placeholders.
            var package = new WinStorePackage(id, id + "_family", @"C:\Apps\" + id, "1.0.0.0", id, null, null, null, false);
            foreach (var appId in appIds)
                package.AddApp(appId, null, null, null, id + "!" + appId, null, null, false, "#000000");
            return package;
        }

        // Package A with four apps, then package B with one: five apps in all.
        private static WinStoreApp[] FiveApps(out WinStorePackage a, out WinStorePackage b)
        {
            a = Package("A", "a1", "a2", "a3", "a4");
            b = Package("B", "b1");
            return a.Apps.Concat(b.Apps).ToArray();
        }

        private static WinStoreAppCollection Page(WinStoreApp[] apps, Guid id, int firstAppIndex)
        {
            // Five is the entry limit per page, which the assertions below trace through.
            return new WinStoreAppCollection(apps, id, firstAppIndex, 5);
        }

        [Fact]
        public void PageHoldsMaxItemsEntriesAndCountsTheWholeList()
        {
            var apps = FiveApps(out var a, out var b);

            // Four apps of A and A itself make five entries; B's app does not fit.
            var first = Page(apps, ListId, 0);
            // Four apps plus package A make five entries; b1 would need a sixth entry and a
            // seventh for B, so the page stops and is partial.
            Assert.Equal(apps.Take(4), first.Apps);
            Assert.Equal(new[] { a }, first.Packages);
            Assert.Equal(5, first.TotalAppsCount);
            Assert.True(first.IsPartial);

            // The four apps before index 4 are counted but not taken.
            var second = Page(apps, ListId, 4);
            // Starting at index 4, the page holds b1 and B, two entries, but TotalAppsCount still
            // counts all five apps.
            Assert.Equal(new[] { apps[4] }, second.Apps);
            Assert.Equal(new[] { b }, second.Packages);
            Assert.Equal(5, second.TotalAppsCount);
        }

        [Fact]
        public void PageRefusesAnAppWithoutPackage()
        {
            var apps = FiveApps(out _, out _);
            // Detaching one app from its package must make building the page throw.
            apps[1].Package = null;

            Assert.Throws<InvalidOperationException>(() => Page(apps, ListId, 0));
        }

        [Fact]
        public void MergeTakesOnlyTheNextPageOfTheSameList()
        {
            var apps = FiveApps(out var a, out var b);
            var first = Page(apps, ListId, 0);

            // A page from a different list id is refused.
            Assert.Throws<ArgumentException>(() => first.Merge(Page(apps, Guid.NewGuid(), 4)));
            // This page comes from a six-app list, so its total differs from the five already
            // held.
            Assert.Throws<ArgumentException>(() => first.Merge(Page(apps.Concat(Package("C", "c1").Apps).ToArray(), ListId, 4)));
            // Index 3 overlaps the four apps already held; only index 4, the next app, is
            // accepted.
            Assert.Throws<ArgumentException>(() => first.Merge(Page(apps, ListId, 3)));

            // After the matching page at index 4, all five apps are held in order and the
            // collection is no longer partial.
            first.Merge(Page(apps, ListId, 4));
            Assert.Equal(apps, first.Apps);
            Assert.Equal(new[] { a, b }, first.Packages);
            Assert.False(first.IsPartial);
        }

        [Fact]
        public void MergeOfFirstPageRestartsTheCollection()
        {
            // Built from a plain app list, with no list id or paging.
            var collection = new WinStoreAppCollection(Package("Old", "o1", "o2").Apps);
            var apps = FiveApps(out var a, out _);
            var page = Page(apps, ListId, 0);

            // A page starting at index 0 replaces what was held and adopts the page's list id and
            // total count.
            collection.Merge(page);

            Assert.Equal(ListId, collection.CollectionId);
            Assert.Equal(5, collection.TotalAppsCount);
            Assert.Equal(apps.Take(4), collection.Apps);
            Assert.Equal(new[] { a }, collection.Packages);
        }

        [Fact]
        public void MergedAppsJoinThePackageAlreadyHeld()
        {
            // Two instances of package A, as when each page arrives deserialized on its own.
            var a = Package("A", "a1");
            var aAgain = Package("A", "a2");
            var apps = a.Apps.Concat(aAgain.Apps).ToArray();
            // With a limit of 2, the first page holds a1 and package A.
            var collection = new WinStoreAppCollection(apps, ListId, 0, 2);

            // The second page holds a2 under the separate instance aAgain. Merging moves a2 into
            // a, leaving aAgain empty.
            collection.Merge(new WinStoreAppCollection(apps, ListId, 1, 2));

            Assert.Equal(new[] { a }, collection.Packages);
            Assert.Same(a, apps[1].Package);
            Assert.Equal(apps, a.Apps);
            Assert.Empty(aAgain.Apps);
        }

        [Fact]
        public void DataContractRoundTripRelinksAppsToTheirPackages()
        {
            var a = Package("A", "a1", "a2");
            var b = Package("B", "b1");
            // Three apps and two packages fill the page; the list has one app more.
            var sent = Page(a.Apps.Concat(b.Apps).Concat(Package("C", "c1").Apps).ToArray(), ListId, 0);

            var serializer = new DataContractSerializer(typeof(WinStoreAppCollection));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, sent);
            stream.Position = 0;
            var received = (WinStoreAppCollection)serializer.ReadObject(stream);

            Assert.True(received.IsPartial);
            Assert.Equal(new[] { "a1", "a2", "b1" }, received.Apps.Select(app => app.Id));
            Assert.Equal(new[] { "A", "B" }, received.Packages.Select(p => p.Id));
            foreach (var app in received.Apps)
            {
                // After reading, each app must point to the same package instance that the
                // collection lists under its PackageId, and appear in that package's apps.
                Assert.Same(received.Packages.Single(p => p.Id == app.PackageId), app.Package);
                Assert.Contains(app, app.Package.Apps);
            }
        }

        [Fact]
        public void AppMovesOnlyToAPackageWithItsOwnId()
        {
            var app = Package("A", "a1").Apps[0];
            var otherA = Package("A");
            var b = Package("B");

            // The setter refuses a package with a different id, but accepts another instance that
            // shares the app's package id.
            Assert.Throws<ArgumentException>(() => app.Package = b);
            app.Package = otherA;
            Assert.Same(otherA, app.Package);
        }
    }
}
