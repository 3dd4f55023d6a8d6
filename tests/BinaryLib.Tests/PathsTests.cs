using BinaryLib;
using Xunit;

namespace BinaryLib.Tests
{
    public class PathsTests
    {
        [Fact]
        public void ABareQuoteIsEscapedAndAnEscapedPathIsLeftAsGiven()
        {
            Assert.Equal(@"/music/Guns N\' Roses", new clsPaths("/music/Guns N' Roses").Path);
            Assert.Equal(@"/a\'b/c'd", new clsPaths(@"/a\'b/c'd").Path);
        }
    }
}
