using App.Translation;
using Xunit;

namespace FoxTranslate.Tests;

public class SmokeTests
{
    [Fact]
    public void Splits() => Assert.Equal("ab cd", string.Concat(TextSplitter.SplitText("ab cd", 3)));
}
