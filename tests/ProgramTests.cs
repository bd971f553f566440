/*
 * Runs the built ASUtils.dll as a separate dotnet process and checks what it prints and which
 * files it leaves behind. Each test sets RAPI_DEVICE_ROOT to a temporary folder, and device paths
 * such as \Mis Datos\datos.bin are expected to resolve under that folder.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ASUtils.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Returns only standard output; standard error is not captured. ArgumentList passes each
        /// argument intact, so paths with spaces need no quoting.
        /// </summary>
        static string ejecutar(string raiz, params string[] args) {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.Environment["RAPI_DEVICE_ROOT"] = raiz;
            psi.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "ASUtils.dll"));
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi)) {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return salida;
            }
        }

        [Fact]
        public void AyudaSinArgumentosOConUnaSolaRuta() {
            // The expected help text uses a bare \n as its line break.
            Assert.Contains("Formato:\nASUtils /C <origen> <destino>", ejecutar(null));

            string destino = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A single path after /C still prints help and must not create the destination.
            Assert.Contains("ASUtils /C <origen> <destino>", ejecutar(null, "/C", destino));
            Assert.False(File.Exists(destino));
        }

        static string carpetaTemporal() {
            string carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        [Fact]
        public void CopiaArchivosDelDispositivo() {
            string raiz = carpetaTemporal(), local = carpetaTemporal();
            Directory.CreateDirectory(Path.Combine(raiz, "Mis Datos"));
            byte[] datos = new byte[10000];
            // Seed 7 makes the 10000 bytes the same on every run.
            new System.Random(7).NextBytes(datos);
            File.WriteAllBytes(Path.Combine(raiz, "Mis Datos", "datos.bin"), datos);
            File.WriteAllBytes(Path.Combine(raiz, "vacio.txt"), new byte[0]);

            Assert.Contains("Proceso finalizado", ejecutar(raiz, "/C", @"\Mis Datos\datos.bin", Path.Combine(local, "datos.bin")));
            Assert.Equal(datos, File.ReadAllBytes(Path.Combine(local, "datos.bin")));
            // The lowercase /c switch is expected to work as well.
            Assert.Contains("Proceso finalizado", ejecutar(raiz, "/c", @"\vacio.txt", Path.Combine(local, "vacio.txt")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(local, "vacio.txt")));
        }

        [Fact]
        public void ErroresDeLaCopia() {
            string raiz = carpetaTemporal(), local = carpetaTemporal();
            File.WriteAllText(Path.Combine(raiz, "nota.txt"), "hola");

            string destino = Path.Combine(local, "nota.txt");
            // With no root set, the copy reports code -1 and writes nothing.
            Assert.Contains("(-1) El dispositivo no está conectado", ejecutar(null, "/C", @"\nota.txt", destino));
            Assert.False(File.Exists(destino));

            Assert.Contains("(-2) Error al abrir archivo origen", ejecutar(raiz, "/C", @"\falta.txt", destino));

            // The parent folder does not exist, so the output names the destination and never
            // reports success.
            destino = Path.Combine(local, "no existe", "nota.txt");
            string salida = ejecutar(raiz, "/C", @"\nota.txt", destino);
            Assert.Contains(destino, salida);
            Assert.DoesNotContain("Proceso finalizado", salida);
        }
    }
}
