using System.Diagnostics;
using System.IO;
using Xunit;

namespace ASUtils.Tests
{
    public class ProgramTests
    {
        static string ejecutar(params string[] args) {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "ASUtils.dll"));
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi)) {
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return salida;
            }
        }

        [Fact]
        public void AyudaSinArgumentosOConUnaSolaRuta() {
            Assert.Contains("Formato:\nASUtils /C <origen> <destino>", ejecutar());

            string destino = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Contains("ASUtils /C <origen> <destino>", ejecutar("/C", destino));
            Assert.False(File.Exists(destino));
        }
    }
}
