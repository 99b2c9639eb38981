using Xunit;

namespace AlreTro.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Compiles()
        {
            var dir = TestBuilder.TempDirectory();
            Assert.True(System.IO.File.Exists(TestBuilder.Compile(dir, "Lib", "public class A {}")));
        }
    }
}
