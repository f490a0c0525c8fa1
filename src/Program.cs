using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace belbeDor.Activation.Socket
{
    /// <summary>
    /// Runs the local web host on a worker thread and a hidden tray form on the main thread, in one
    /// process.
    /// </summary>
    public class Program
    {
        public static Starter starter { get; private set; }
        /// <summary>
        /// WinForms needs the main thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // initiate our mutex
            var mutex = new Mutex(true, "Activation Socket...", out bool isNew);
            // a copy started by "Restart Service" waits for the copy before it to let the mutex go
            isNew = isNew || mutex.WaitOne(TimeSpan.FromSeconds(10));
            try
            {
                // only run if the app is the only one
                if (isNew)
                {
                    // Information level for the app, but ASP.NET Core's own chatter only at Error.
                    Log.Logger = new LoggerConfiguration().MinimumLevel.Information()
                   .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Error)
                   .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Error)
                   .MinimumLevel.Override("Microsoft.AspNetCore.Hosting.Diagnostics", Serilog.Events.LogEventLevel.Error)
                   .CreateLogger();
                    var cts = new CancellationTokenSource();

                    var host = CreateWebHostBuilder().Build();

                    // Started without awaiting, so the message loop below can run while the host
                    // serves requests.
                    var running = host.RunAsync(cts.Token);

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Creating the form installs the WinForms synchronization context that
                    // FromCurrentSynchronizationContext below needs; without a context that call
                    // throws.
                    starter = new Starter();
                    starter.Hide();
                    starter.Visible = false;
                    // a web host that cannot start (e.g. the port is in use) ends the program with its message
                    running.ContinueWith(task =>
                    {
                        MessageBox.Show("Servis başlatılamadı: " + task.Exception.GetBaseException().Message);
                        Application.Exit();
                    }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
                    Application.Run(starter);
                    // stop the web host before the mutex goes, so that a restarted copy finds the port free
                    cts.Cancel();
                    // WaitAny does not rethrow a faulted host, unlike Wait, so shutdown still
                    // reaches the mutex release.
                    Task.WaitAny(running);
                    // Released on the thread that acquired it, as a Mutex requires.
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

        /// <summary>
        /// Listens on loopback port 5557 only; a second copy would clash on this port, which the
        /// mutex prevents.
        /// </summary>
        public static IWebHostBuilder CreateWebHostBuilder()
        {
            return WebHost.CreateDefaultBuilder()
               .UseSerilog()
               .UseStartup<Startup>()
               .UseUrls("http://localhost:5557");
        }
    }
}
