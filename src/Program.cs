using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Serilog;
using System;
using System.Threading;
using System.Windows.Forms;

namespace belbeDor.Activation.Socket
{
    public class Program
    {
        public static Starter starter { get; private set; }
        [STAThread]
        private static void Main()
        {
            // initiate our mutex
            var mutex = new Mutex(true, "Activation Socket...", out bool isNew);
            try
            {
                // only run if the app is the only one
                if (isNew)
                {
                    Log.Logger = new LoggerConfiguration().MinimumLevel.Information()
                   .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Error)
                   .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Error)
                   .MinimumLevel.Override("Microsoft.AspNetCore.Hosting.Diagnostics", Serilog.Events.LogEventLevel.Error)
                   .CreateLogger();
                    var cts = new CancellationTokenSource();
                    var token = cts.Token;

                    var builder = CreateWebHostBuilder().Build();

                    builder.RunAsync(token);

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    starter = new Starter();
                    starter.Hide();
                    starter.Visible = false;
                    Application.Run(starter);
                    mutex.ReleaseMutex();
                }
                else
                {
                    MessageBox.Show("Uygulamanın bir kopyası zaten çalışıyor...");
                }
            }
            finally
            {
                mutex?.Dispose();
            }

        }

        public static IWebHostBuilder CreateWebHostBuilder()
        {
            return WebHost.CreateDefaultBuilder()
               .UseSerilog()
               .UseStartup<Startup>()
               .UseUrls("http://localhost:5557");
        }
    }
}
