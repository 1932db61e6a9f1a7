using System.Diagnostics;

namespace SorensenManager.JobTests
{
    /// <summary>
    /// Runs the stand-in supply behind socat on a port in a temporary folder, as the README does.
    /// </summary>
    public sealed class Supply : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Process _socat;

        public string Port => Path.Combine(_dir, "ttySorensen");
        private string Log => Path.Combine(_dir, "commands.log");

        public Supply(string loadOhms = "10", string ratedVolts = "33")
        {
            string supplyDll = Path.Combine(AppContext.BaseDirectory, "SorensenSupply.dll");
            // The stand-in logs each command before it answers, so a reply means its line is in the log.
            _socat = Process.Start("socat", [$"pty,raw,echo=0,link={Port}", $"SYSTEM:dotnet {supplyDll} {loadOhms} {ratedVolts} 2>{Log}"]);
            while (!File.Exists(Port))
                Thread.Sleep(50);
        }

        /// <summary>
        /// The commands the stand-in has received, in order.
        /// </summary>
        public string[] Commands()
        {
            return File.ReadAllLines(Log);
        }

        public void Dispose()
        {
            _socat.Kill(true);
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }
}
