/*
 * Tests the licence provider against an in-process message broker and a JSON file cache. The
 * constructor seeds a temp-file cache with a Trial licence that ends 2030-01-02 UTC, and Dispose
 * deletes the file, so each test starts from that cached licence. Register places a resource
 * provider at the launcher host's /licenses path. Its repository answers ReadAll with whatever the
 * launcher field's License holds at that moment, and it records the filter it was given. The tests
 * vary the broker host, whether the resource is registered and what the repository returns. They
 * then check the provider's result, its last known licence, the cache and its update event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalrotia.Acp;
using Dalrotia.Acp.Messages.JsonApi;
using Dalrotia.SoftwareUpdater.Licensing.ResourceTypes;
using Xunit;

namespace Dalrotia.SoftwareUpdater.Licensing.Tests
{
    public class BestLicenseProviderTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file, so the cache's file exists before the first
        /// Update; Dispose removes it after each test.
        /// </summary>
        private readonly FileInfo file = new FileInfo(Path.GetTempFileName());
        private readonly JsonLicenseCache cache;
        /// <summary>
        /// Utc kind matters because the round trip compares GetExpirationDateAsUtc on both sides.
        /// </summary>
        private readonly License cached = new License { Type = LicenseType.Trial, ExpirationDate = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc), Subscription = 1 };
        /// <summary>
        /// Tests change License on this object in place, and the repository reads the field on
        /// every ReadAll, so later requests see the new value.
        /// </summary>
        private readonly Licenses launcher = new Licenses { License = new License { Type = LicenseType.Basic } };

        public BestLicenseProviderTests()
        {
            cache = new JsonLicenseCache(file, new JsonParser(), null);
            // Every test therefore begins with the Trial licence already cached.
            cache.Update(cached);
        }

        public void Dispose() => file.Delete();

        [Fact]
        public void CacheRoundTrip()
        {
            License read;
            Assert.True(cache.TryGet(out read));
            Assert.Equal(cached.GetExpirationDateAsUtc(), read.GetExpirationDateAsUtc());
            Assert.Equal(LicenseType.Trial, read.Type);
            // After Clear, TryGet reports false, so a cleared cache reads as holding no licence.
            cache.Clear();
            Assert.False(cache.TryGet(out read));
        }

        [Fact]
        public void LauncherAnswerReachesProviderAndCacheWithOneEventPerChange()
        {
            var broker = new AcpMessageBroker("launcher");
            Register(broker);
            var provider = new BestLicenseProvider("updater", broker, cache);
            var changes = new List<LicenseType?>();
            // Records only the type, or null when the event carries no licence, so the list shows
            // the order of changes.
            provider.OnLicenseUpdated += (s, e) => changes.Add(e.License?.Type);

            // Another licence than the cached one: the service, comparing the two, raises that change.
            Assert.True(provider.GetLicenseAsync().Wait(2000));
            Assert.Empty(changes);
            Assert.Equal(LicenseType.Basic, provider.GetLastKnownLicense().Type);
            // The provider's own name, updater, reaches the launcher's repository as an app
            // filter.
            Assert.Equal("filter[app]=updater", launcher.Filter);

            // The service raises none for a first licence or for none: here each change raises the event once.
            cache.Clear();
            // With the cache cleared, the first request yields Basic and records one change, and
            // the second, which returns the same Basic, adds none.
            Assert.True(provider.GetLicenseAsync().Wait(2000));
            Assert.True(provider.GetLicenseAsync().Wait(2000));
            // A null License makes the next answer carry no licence; that is recorded as a null
            // change and clears the last known licence.
            launcher.License = null;
            Assert.True(provider.GetLicenseAsync().Wait(2000));
            Assert.Equal(new LicenseType?[] { LicenseType.Basic, null }, changes);
            Assert.Null(provider.GetLastKnownLicense());
        }

        [Fact]
        public void RequestWaitsUntilItsResourceRegisters()
        {
            var broker = new AcpMessageBroker("launcher");
            // With this behaviour a request for an unregistered resource is held instead of
            // answered as not found, so the provider's task stays pending until Register runs.
            broker.ResourceNotFoundBehaviour = new QueueUnhandledRequestsBehaviour(broker);
            var task = new BestLicenseProvider("updater", broker, cache).GetLicenseAsync();

            Assert.False(task.Wait(300));
            Register(broker);
            Assert.True(task.Wait(2000));
            Assert.Equal(LicenseType.Basic, task.Result.Type);
        }

        [Fact]
        public void WithoutLauncherTheCachedLicenceStays()
        {
            // This broker's own host is updater, not launcher, and the request it sends does not
            // complete within 300 ms.
            var absent = new BestLicenseProvider("updater", new AcpMessageBroker("updater"), cache).GetLicenseAsync();
            // A launcher broker without the resource answers not found, and the provider then
            // falls back to the cached Trial licence.
            var notFound = new BestLicenseProvider("updater", new AcpMessageBroker("launcher"), cache).GetLicenseAsync();

            Assert.True(notFound.Wait(2000));
            Assert.Equal(LicenseType.Trial, notFound.Result.Type);
            Assert.False(absent.Wait(300));
            // Even with no broker at all, the last known licence is read from the cache.
            Assert.Equal(LicenseType.Trial, new BestLicenseProvider("updater", null, cache).GetLastKnownLicense().Type);
        }

        private void Register(AcpMessageBroker broker)
        {
            var provider = new ResourceProvider<License>(launcher, new ResourceLocation { Host = "launcher", Path = "/licenses" }, broker);
            broker.RegisterResource(provider.ResourceLocation, (Request<License> r) => provider.HandleMessage(r));
        }

        private class Licenses : BaseResourceRepository<License>
        {
            public License License;
            public string Filter;

            /// <summary>
            /// Returns one resource with id 1 that wraps the current License, even when it is null,
            /// and keeps the filter for the assertion.
            /// </summary>
            public override List<Resource<License>> ReadAll(string filter)
            {
                Filter = filter;
                return new List<Resource<License>> { new Resource<License> { Id = "1", Type = "license", Attributes = License } };
            }
        }
    }
}
