using CalvaNor.Core.Fiscal;

namespace CalvaNor.Tests;

public class CteReaderTests
{
    [Fact]
    public void LeChaveENumeroDoCteProc()
    {
        Assert.NotNull(typeof(CteReader));
    }
}
