/*
 * Runs A90DeviceService under Topshelf, which creates the instance and calls its Start when the
 * host starts and its Stop when the host stops.
 */
namespace MeldeTor
{
    internal static class Program
    {
        static void Main()
        {
            Topshelf.HostFactory.Run(x =>
            {
                x.Service<A90DeviceService>(serviceConfig =>
                {
                    serviceConfig.ConstructUsing(() => new A90DeviceService());
                    serviceConfig.WhenStarted(s => s.Start());
                    serviceConfig.WhenStopped(s => s.Stop());
                });
                x.SetDescription("MeldeTor");
                x.SetDisplayName("MeldeTorv2");
                // The installed service is identified by this name, which here matches the display
                // name.
                x.SetServiceName("MeldeTorv2");
            });
        }
    }
}
