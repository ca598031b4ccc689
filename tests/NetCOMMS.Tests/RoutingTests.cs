using MapRouter.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapRouter.Tests
{
    public class RoutingTests
    {
        [Fact]
        public void Smoke()
        {
            Router.Instance.ConnectDeviceToPort(0, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC8)));
            Router.Instance.ConnectDeviceToPort(1, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC6)));
            Assert.True(Router.Instance.RouterMap.RouteSingleSocket(0, 1, 1, 2, Routing_Edit_Mode.Set, Routing_Master_Edit_Mode.Auto));
        }
    }
}
