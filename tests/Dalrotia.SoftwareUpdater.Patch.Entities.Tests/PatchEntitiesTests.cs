using System;
using Dalrotia.SoftwareUpdater.Patch.Entities.Helpers;
using Xunit;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Tests
{
    public class PatchEntitiesTests
    {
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
        public void NoHiddenKeyResourceGivesNoKey()
        {
            Assert.Equal(string.Empty, new Kdec().Fetch());
        }
    }
}
