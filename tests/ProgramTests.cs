/*
 * Checks that the path GetResourcePath builds for the bundled emulator points to an existing file.
 */
using System.IO;
using Xunit;

namespace Transform.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void EmulatorLauncherStandsWhereTheFormStartsIt()
        {
            Assert.True( File.Exists( Program.GetResourcePath( "External\\Nestopia\\nestopia.exe" ) ) );
        }
    }
}
