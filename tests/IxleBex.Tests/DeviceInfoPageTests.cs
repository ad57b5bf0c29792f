/*
 * Checks that starting the Zalronix device information page with a NullDev leaves no device,
 * special mode or measurements selected.
 */
using IxleBex;
using Xunit;

namespace IxleBex.Tests
{
    public class DeviceInfoPageTests
    {
        [Fact]
        public void StartsWithADeviceOfAnotherType()
        {
            var page = new ZalronixDeviceInfoViewModel();
            page.Start(new NullDev());
            Assert.Null(page.SelectedDev);
            Assert.Null(page.DevSpecialMode);
            Assert.Null(page.DevMeas);
        }
    }
}
