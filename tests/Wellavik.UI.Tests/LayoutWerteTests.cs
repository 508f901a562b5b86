using Wellavik.UI.Layout;
using Xunit;

namespace Wellavik.UI.Tests;

public class LayoutWerteTests
{
  [Fact]
  public void GridLength_lehnt_negative_Laengen_ab()
  {
    Assert.ThrowsAny<ArgumentException>(() => GridLength.Pixel(-1));
    Assert.Equal(GridUnitType.Star, GridLength.Star(2).GridUnitType);
  }
}
