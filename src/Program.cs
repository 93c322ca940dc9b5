/*
 * Builds the generic host with the DalbeBex background service registered and runs it until
 * shutdown; UseWindowsService lets it run under the Windows service manager when started there.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;


namespace DalbeBex
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
      Host.CreateDefaultBuilder(args)
      .ConfigureServices((hostContext, services) =>
      {
          services.AddHostedService<DalbeBex>();
      })
      .UseWindowsService()
      ;
    }


}
