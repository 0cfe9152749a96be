/*
 * Checks that LicenseValidator.Validate, with no license server reachable, returns false with a
 * connection message and leaves IsValidated false.
 */
using NinjaTrader.Gui.NinjaScript.EvtaZo;
using Xunit;

namespace EvtaZoDashboard.Tests
{
    public class LicenseValidatorTests
    {
        [Fact]
        public void ValidateRefusesWhenTheLicenseServerCannotBeReached()
        {
            string message;
            bool valid = LicenseValidator.Validate("ABCD-1234", out message);

            Assert.False(valid);
            Assert.StartsWith("Could not connect to license server", message);
            Assert.False(LicenseValidator.IsValidated);
        }
    }
}
