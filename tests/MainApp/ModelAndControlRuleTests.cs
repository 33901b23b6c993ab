/*
 * Checks rules in GyroAxisMapping and SliderScale with fixed numbers: which sensor value each
 * named axis picks, when a mapping is valid, and how slider values map to track positions and stay
 * in range.
 */
using MainApp.Controls;
using MainApp.Models;

namespace Suite.Tests.MainApp;

public class ModelAndControlRuleTests
{
    [Fact]
    public void Gyro_axis_mapping_picks_and_inverts_the_named_axis()
    {
        // Yaw uses lowercase "z" and roll uses "Q". The test expects "z" to pick 3, negated to -3,
        // and "Q" to give 0 even when inverted; the whole mapping is invalid.
        var mapping = new GyroAxisMapping { PitchAxis = "Y", YawAxis = "z", RollAxis = "Q", YawInverted = true };

        Assert.Equal(2f, mapping.GetAxisValue(1, 2, 3, mapping.PitchAxis, mapping.PitchInverted));
        Assert.Equal(-3f, mapping.GetAxisValue(1, 2, 3, mapping.YawAxis, mapping.YawInverted));
        Assert.Equal(0f, mapping.GetAxisValue(1, 2, 3, mapping.RollAxis, true));
        Assert.False(mapping.IsValid());
        Assert.True(new GyroAxisMapping { PitchAxis = "Z", YawAxis = "X", RollAxis = "Y" }.IsValid());
        // Naming the same axis twice makes a mapping invalid.
        Assert.False(new GyroAxisMapping { PitchAxis = "X", YawAxis = "X", RollAxis = "Z" }.IsValid());
    }

    [Fact]
    public void Slider_thumbs_map_values_to_the_track_and_stay_within_the_range()
    {
        // 25 of 0–100 on a 200 track gives 50, 150 clamps to the end at 200, and 2 below the
        // minimum 5 gives 0.
        Assert.Equal(50, SliderScale.ToPosition(25, 0, 100, 200));
        Assert.Equal(200, SliderScale.ToPosition(150, 0, 100, 200));
        Assert.Equal(0, SliderScale.ToPosition(2, 5, 30, 250));

        // The expected values fit an offset scaled by range over track length: 20 × 100/200 = 10,
        // so 25 moves to 35. With 40 the result would be 115, which stops at 100. A start below
        // the minimum ends at 5, and a zero-width range leaves 7 unchanged.
        Assert.Equal(35, SliderScale.Move(25, 20, 0, 100, 200));
        Assert.Equal(100, SliderScale.Move(95, 40, 0, 100, 200));
        Assert.Equal(5, SliderScale.Move(2, 1, 5, 30, 250));
        Assert.Equal(7, SliderScale.Move(7, 10, 5, 5, 250));
    }
}
