using System;
using System.IO;
using vallavia.Properties;
using Xunit;

namespace vallavia.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsTheSyntaxAndPublishesNothing()
        {
            string output = Publisher.Run("build.zip", "-u", "dev", "-p", "secret", "-app", "mygame", "-h");

            Assert.Contains("Syntax:  evdetro-publish <build-path> -u <username> -p <password> -app <app_id>", output);
            Assert.EndsWith("otherwise build must be the the full path of zip file name.", output.Trim());
        }

        [Fact]
        public void MissingOrWrongParameterPrintsItsMessageAndStops()
        {
            Settings messages = Settings.Default;
            string file = Path.GetTempFileName();
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");

            Assert.Equal(messages.noParameter, Publisher.Run().Trim());
            Assert.Equal(messages.wrongParameter + Environment.NewLine + messages.noUsername, Publisher.Run(file).Trim());
            Assert.Equal(messages.noPassword, Publisher.Run(file, "-u", "dev").Trim());
            Assert.Equal(messages.noAppId, Publisher.Run(file, "-u", "dev", "-p", "secret").Trim());
            Assert.Equal(messages.wrongBuildPath, Publisher.Run(file, "-u", "dev", "-p", "secret", "-app", "mygame", "-zip", "mygame.zip").Trim());
            Assert.Equal(messages.wrongZipFileName, Publisher.Run(missing, "-u", "dev", "-p", "secret", "-app", "mygame").Trim());
            File.Delete(file);
        }
    }
}
