/*
 * Checks that proxy settings saved through one administrator come back from a second administrator
 * built over a new data folder, after the static default proxy is cleared.
 */
using IBardCoreStructure.Proxy;
using MiddleLayerSubsystems.Proxy;
using Xunit;

namespace IBardService.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void TheProxySetIsLoadedAgainAtTheNextStart()
        {
            Service.NewAdministrator().ProxyProperties = new ProxyProperties { Address = "proxy.example.com", Port = 3128, UserName = "jan", Password = "pw" };
            // With this static cleared, the second administrator cannot take the settings from it.
            IBard24Proxy.DefaultProxyProperties = null;

            IProxyProperties proxy = Service.NewAdministrator().ProxyProperties;

            Assert.Equal(new object[] { "proxy.example.com", 3128, "jan", "pw" }, new object[] { proxy.Address, proxy.Port, proxy.UserName, proxy.Password });
        }
    }
}
