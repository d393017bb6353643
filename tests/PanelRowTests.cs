/*
 * Checks how feature and parameter rows display. A feature row has opacity 1.0 normally and 0.45
 * when suppressed or rolled back, and shows its error mark only when Error is set. A parameter row
 * appends the value in parentheses only when one is present and differs from the expression.
 */
using Microsoft.UI.Xaml;

namespace Ply3D.Tests;

public sealed class PanelRowTests
{
    [Fact]
    public void FeatureItem_dims_suppressed_or_rolled_back_and_marks_errors()
    {
        Assert.Equal(1.0, new FeatureItem().Opacity);
        Assert.Equal(0.45, new FeatureItem { Suppressed = true }.Opacity);
        Assert.Equal(0.45, new FeatureItem { RolledBack = true }.Opacity);
        Assert.Equal(Visibility.Visible, new FeatureItem { Error = "x" }.ErrorVisibility);
        Assert.Equal(Visibility.Collapsed, new FeatureItem().ErrorVisibility);
    }

    [Fact]
    public void ParameterItem_shows_the_value_only_when_it_differs()
    {
        // "10" differs from "2*b", so the value is appended after two spaces.
        Assert.Equal("a = 2*b  (10)", new ParameterItem { Name = "a", Expression = "2*b", Value = "10" }.Display);
        Assert.Equal("a = 10", new ParameterItem { Name = "a", Expression = "10", Value = "10" }.Display);
        Assert.Equal("a = 2*b", new ParameterItem { Name = "a", Expression = "2*b" }.Display);
    }
}
