using Xunit;

[Collection("machine")]
public class ProgramTests
{
    [Fact]
    public void OtherArgumentsExitWithTwo()
    {
        Assert.Equal(2, Program.Main(new string[] { "install", "only-install-dir" }));
        Assert.Equal(2, Program.Main(new string[] { "remove", "data" }));
    }
}
