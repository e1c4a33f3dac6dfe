using System;
using System.Linq;
using Seldatix;
using Xunit;

namespace RadioProgrammer.Tests
{
    public class TimeZonesConfigTests
    {
        // The program's ComboBox takes the TimeZonesConfig as its ItemsSource and enumerates it.
        [Fact]
        public void Enumerates_the_system_time_zone_display_names_in_order()
        {
            var expected = TimeZoneInfo.GetSystemTimeZones().Select(zone => zone.DisplayName).ToList();

            Assert.NotEmpty(expected);
            Assert.Equal(expected, new TimeZonesConfig().Cast<string>().ToList());
        }
    }
}
