/*
 * Asserts that AppConfiguration.Current yields fixed expected values for the sending rate, count
 * request, input folder, message and field, and exactly one printer entry.
 */
using WelviVik.Core;
using Xunit;

namespace WelviVik.Tests
{
    /// <summary>
    /// The shipped configuration.json, read from the working directory.
    /// </summary>
    public class AppConfigurationTests
    {
        [Fact]
        public void CurrentReadsTheShippedConfiguration()
        {
            AppConfiguration configuration = AppConfiguration.Current;

            Assert.Equal(60, configuration.SendingRate);
            Assert.Equal("1", configuration.CountRequest);
            Assert.Equal("Input", configuration.InputFolder);
            Assert.Equal("MESSAGE1", configuration.Message);
            Assert.Equal("FIELD1", configuration.Field);
            // Assert.Single fails unless exactly one printer is configured and returns that entry;
            // its ip and port are read through dynamic binding and cast before comparing.
            dynamic printer = Assert.Single(configuration.Printers);
            Assert.Equal("127.0.0.1", (string)printer.ip);
            Assert.Equal(9100, (int)printer.port);
        }
    }
}
