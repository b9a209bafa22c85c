using Xunit;
namespace JALVIVIK.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() { Assert.Equal(ScepStatusName(), "OK"); }
        static string ScepStatusName() => JALVIVIK.SCEP.ScepStatus.OK.ToString();
    }
}
