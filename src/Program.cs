/*
 * Copies a file from a Windows CE device, reached through the RAPI functions in rapi.dll, to a
 * path on the local machine. Main reads the command line and, for "/C" with two paths, calls
 * copiarFichero, whose return value becomes the process exit code. copiarFichero first checks the
 * connection with estaConectado, which opens and closes its own RAPI session. It then opens a
 * second session for the copy and closes it in finally only if that session started. The device
 * file is read in 4096-byte chunks and written to a local FileStream until a read returns zero
 * bytes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ASUtils
{
    class Program
    {
        /// <summary>
        /// Win32 values used with the P/Invoke calls below; INVALID_HANDLE_VALUE is compared
        /// against the handle after widening it to 64 bits.
        /// </summary>
        const int ERROR_SUCCESS = 0;
        const uint WAIT_OBJECT_0 = 0;
        const int OPEN_EXISTING = 3;
        const int INVALID_HANDLE_VALUE = -1;
        const int FILE_ATTRIBUTE_NORMAL = 0x00000080;
        const uint GENERIC_READ = 0x80000000;

        /// <summary>
        /// Sequential struct filled by CeRapiInitEx; cbsize must hold the struct's own size before
        /// the call.
        /// </summary>
        public struct RAPIINIT
        {
            public int cbsize;
            public IntPtr heRapiInit;
            public uint hrRapiInit;
        }

        [DllImport("rapi.dll")]
        static extern int CeRapiInit();

        [DllImport("rapi.dll")]
        static extern int CeRapiUninit();

        [DllImport("rapi.dll")]
        public static extern void CeRapiInitEx(ref RAPIINIT pRapiInit);

        [DllImport("rapi.dll")]
        static extern int CeCloseHandle(IntPtr hObject);
        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CeCreateFile
        (string lpFileName, uint dwDesiredAccess, int dwShareMode,
        int lpSecurityAttributes, int dwCreationDisposition,
        int dwFlagsAndAttributes, int hTemplateFile);

        [DllImport("rapi.dll", CharSet = CharSet.Unicode)]
        static extern int CeReadFile(IntPtr hFile, byte[] lpBuffer,
            int nNumberOfbytesToRead, ref int lpNumberOfbytesRead, int lpOverlapped);

        [DllImport("kernel32.dll")]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// Shown both when there are no arguments and when "/C" comes without two paths.
        /// </summary>
        static void mostrarAyuda() {
            Console.WriteLine("ASUtils. Utilidades para ActiveSync");
            Console.WriteLine("Formato:");
            Console.WriteLine("ASUtils /C <origen> <destino>. Copia el archivo <origen> en <destino>.");
            Console.WriteLine("Contoso Software S.A.");
        }

        /// <summary>
        /// Returns true only if the init event signals within 5 seconds and the reported result is
        /// zero. CeRapiUninit runs in finally either way, so the probe does not keep its session
        /// open. An exception from the native calls still propagates, and copiarFichero's catch
        /// turns it into -1.
        /// </summary>
        static bool estaConectado() {
            bool ret;
            try
            {
                RAPIINIT prapiInit = new RAPIINIT();
                prapiInit.cbsize = Marshal.SizeOf(prapiInit);

                CeRapiInitEx(ref prapiInit);

                // hrRapiInit is set only when heRapiInit signals, so the probe waits up to 5 seconds
                // for it. A zero result there means the device answered, so this probe doubles as
                // the connection check.
                ret = (WaitForSingleObject(prapiInit.heRapiInit, 5000) == WAIT_OBJECT_0
                    && prapiInit.hrRapiInit == ERROR_SUCCESS);
            } finally {
                CeRapiUninit();
            }
            return ret;
        }

        /// <summary>
        /// Copiar archivo del dispositivo al equipo local
        /// </summary>
        /// <param name="p_origen">Archivo en el dispositivo</param>
        /// <param name="p_destino">Archivo en el equipo local</param>
        /// <returns>0 si la copia termina bien; -1, -2 o -3 si falla</returns>
        static int copiarFichero(string p_origen, string p_destino) {
            bool isInitialized = false;
            try
            {
                Console.WriteLine("Comprobando conexión...");
                if (!estaConectado()) {
                    Console.WriteLine("(-1) El dispositivo no está conectado");
                    return -1;
                }
                Console.WriteLine("Conectado.");

                Console.WriteLine("Iniciando comunicación.");
                int rapiResult = CeRapiInit();
                // Records whether this session started, so the finally block calls CeRapiUninit
                // only after a successful CeRapiInit.
                isInitialized = (rapiResult == ERROR_SUCCESS);

                if (!isInitialized)
                {
                    Console.WriteLine("(-1) Se ha producido un error en la comunicación. Código: " + rapiResult.ToString());
                    return -1;
                }

                IntPtr hSourceFile;
                FileStream f;
                int lpNumberOfBytesRead = 0;
                // Chunk size for each device read: a 10000-byte file takes reads of 4096, 4096 and
                // 1808 bytes, then a zero-byte read that ends the loop.
                int wbuff = 4096;

                Console.WriteLine("Localizando archivo origen.");
                hSourceFile = CeCreateFile(p_origen, GENERIC_READ, 0, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);

                // ToInt64 makes the comparison with -1 work whether IntPtr is 32 or 64 bits wide.
                if (hSourceFile.ToInt64() == INVALID_HANDLE_VALUE) {
                    Console.WriteLine("(-2) Error al abrir archivo origen");
                    return -2;
                }

                Console.WriteLine("Localizando archivo destino.");
                // FileMode.Create replaces an existing destination file, so an earlier copy is
                // overwritten.
                f = new FileStream(p_destino, FileMode.Create, FileAccess.Write);

                byte[] lpBuffer = new byte[wbuff];

                Console.WriteLine("Copiando contenido");
                // The first read before the loop sets lpNumberOfBytesRead. A zero return value
                // means the read failed. A successful read of zero bytes, as with an empty source
                // file, skips the loop and leaves an empty destination.
                if (CeReadFile(hSourceFile, lpBuffer, wbuff, ref lpNumberOfBytesRead, 0) == 0)
                {
                    CeCloseHandle(hSourceFile);
                    f.Close();
                    Console.WriteLine("(-2) Error al copiar el contenido del archivo.");
                    return -2;
                }
                // The loop ends on a successful read that returns no bytes, which is how end of
                // file shows up.
                while (lpNumberOfBytesRead > 0) {
                    f.Write(lpBuffer, 0, lpNumberOfBytesRead);
                    if (CeReadFile(hSourceFile, lpBuffer, wbuff,
                        ref lpNumberOfBytesRead, 0) == 0)
                    {
                        CeCloseHandle(hSourceFile);
                        f.Close();
                        Console.WriteLine("(-2) Error al copiar el contenido del archivo.");
                        return -2;
                    }
                }

                Console.WriteLine("Cerrando archivos...");
                CeCloseHandle(hSourceFile);
                f.Flush();
                f.Close();

                if (!File.Exists(p_destino))
                {
                    Console.WriteLine("(-3) El fichero destino no existe tras la copia.");
                    return -3;
                }

                Console.WriteLine("Proceso finalizado");
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the FileStream constructor or the connection
                // probe, is reported by its message and gives -1.
                Console.WriteLine(ex.Message);
                return -1;
            }
            finally
            {
                if (isInitialized)
                    CeRapiUninit();
            }
        }

        static int Main(string[] args) {
            if (args.Length == 0)
            {
                mostrarAyuda();
                return 0;
            }
            // ToUpper lets "/c" work too; any other first argument ends with exit code 0 and no
            // output.
            if (args[0].ToUpper() == "/C")
            {
                if (args.Length < 3)
                {
                    mostrarAyuda();
                    return 0;
                }
                // The exit code is 0 on success, -1 for connection or unexpected errors, -2 for
                // source open or read errors, -3 if the destination is missing.
                return copiarFichero(args[1], args[2]);
            }
            return 0;
        }

    }

}
