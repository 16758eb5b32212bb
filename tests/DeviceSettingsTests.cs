/*
 * Checks that DeviceSettings maps every strength value to a fraction of value/1000 kept within -1
 * to 1, and that PropertyChanged is raised only when a value actually changes.
 */
using System.Collections.Generic;
using Xunit;

namespace User.ActiveShifter.Tests
{
    public class DeviceSettingsTests
    {
        /// <summary>
        /// 250 gives 0.25. 1500 would give 1.5 and is clamped to 1. -2000 would give -2 and is
        /// clamped to -1.
        /// </summary>
        [Theory]
        [InlineData(250, 0.25)]
        [InlineData(1500, 1)]
        [InlineData(-2000, -1)]
        public void FractionsAreClampedToPlusMinusOne(int value, double fraction)
        {
            var settings = new DeviceSettings { ClutchBitingPoint = value, GrindingStrength = value, RetentionStrength = value, UnengagedRevolutionsStrength = value, EngagedRevolutionsStrength = value, SpringStrength = value };

            Assert.Equal(new[] { fraction, fraction, fraction, fraction, fraction, fraction }, new[] { settings.ClutchBitingPointFraction, settings.GrindingStrengthFraction, settings.RetentionStrengthFraction, settings.UnengagedRevolutionsStrengthFraction, settings.EngagedRevolutionsStrengthFraction, settings.SpringStrengthFraction });
        }

        [Fact]
        public void OnlyAChangedValueRaisesPropertyChanged()
        {
            var settings = new DeviceSettings();
            var changes = new List<string>();
            settings.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            settings.RetentionStrength = 1000;
            settings.ShowRpmPlot = true;
            settings.RetentionStrength = 700;
            settings.RetentionStrength = 700;

            // The assignments of 1000 and of ShowRpmPlot = true raise nothing, which shows those
            // are the defaults. The repeated 700 raises nothing either.
            Assert.Equal(new[] { "RetentionStrength" }, changes);
        }
    }
}
