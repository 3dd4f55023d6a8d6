/*
 * Checks that clsPaths.Path puts a backslash before each single quote and each backslash of the
 * given path.
 */
using BinaryLib;
using Xunit;

namespace BinaryLib.Tests
{
    public class PathsTests
    {
        [Fact]
        public void QuotesAndBackslashesAreEscaped()
        {
            Assert.Equal(@"/music/Guns N\' Roses", new clsPaths("/music/Guns N' Roses").Path);
            Assert.Equal(@"C:\\a\\\'b\\c\'d", new clsPaths(@"C:\a\'b\c'd").Path);
        }
    }
}
