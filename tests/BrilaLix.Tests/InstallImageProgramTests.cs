using System.Text.RegularExpressions;
using BrilaLix.InstallImage;
using Xunit;

namespace BrilaLix.Tests
{
    public class InstallImageProgramTests
    {
        [Fact]
        public void StartsWithoutOperationAndFailsOnUnknownOneBothInItsLog()
        {
            InstallImageRun run = new InstallImageRun();

            Assert.Equal(0, run.Run());
            Assert.Equal((int)InstallImageCodes.UNHANDLED_EXCEPTION, run.Run("NoSuchOperation"));

            string log = run.Log;
            Assert.Equal(2, Regex.Matches(log, "INFO Image installation started").Count);
            Assert.Contains("Requested value 'NoSuchOperation' was not found", log);
        }
    }
}
