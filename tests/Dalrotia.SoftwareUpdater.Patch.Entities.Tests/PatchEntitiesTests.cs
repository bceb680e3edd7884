/*
 * Checks three entity helpers: parsing catalog dates, an XML round trip of MetadataResults through
 * SerializationHelper, and what Fetch returns on a new Kdec.
 */
using System;
using System.Linq;
using Dalrotia.SoftwareUpdater.Patch.Entities.Helpers;
using Dalrotia.SoftwareUpdater.Patch.Entities.Models.Metadata;
using Xunit;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Tests
{
    public class PatchEntitiesTests
    {
        /// <summary>
        /// Only year/month/day text that forms a real date parses. The impossible 29 February 2023,
        /// a month-first date with a time, and null each give 0001-01-01, which is
        /// DateTime.MinValue.
        /// </summary>
        [Theory]
        [InlineData("2024/2/29", 2024, 2, 29)]
        [InlineData("2023/2/29", 1, 1, 1)]
        [InlineData("02/29/2024 10:00:00", 1, 1, 1)]
        [InlineData(null, 1, 1, 1)]
        public void CatalogDatesParseOnlyAsYearMonthDay(string text, int year, int month, int day)
        {
            Assert.Equal(new DateTime(year, month, day), DateTimeHelper.ShavlikDateStringtoDateTime(text));
        }

        [Fact]
        public void MetadataResultsRoundTripThroughXml()
        {
            var results = new MetadataResults
            {
                ChangedBulletinDetails = new[] { new DalrotiaBulletinDetail { Id = "ACME-24-01", BulletinPage = new Uri("https://acme.example/24-01") } },
                ChangedPatchesDetails = new[] { new DalrotiaPatchDetail93 { Name = "Acme Tool 1.2", CveIds = new[] { "CVE-2024-0001" } } }
            };
            // Serialize followed by Deserialize must keep the Uri's original string and the nested
            // array of strings.
            var read = SerializationHelper.Deserialize<MetadataResults>(SerializationHelper.Serialize(results));
            Assert.Equal(("https://acme.example/24-01", "Acme Tool 1.2", "CVE-2024-0001"),
                (read.ChangedBulletinDetails.Single().BulletinPage.OriginalString, read.ChangedPatchesDetails.Single().Name, read.ChangedPatchesDetails.Single().CveIds.Single()));
        }

        [Fact]
        public void NoHiddenKeyResourceGivesNoKey()
        {
            // Expects an empty string, not null, from Fetch on a new instance.
            Assert.Equal(string.Empty, new Kdec().Fetch());
        }
    }
}
