/*
 * Integration tests that start the compiled bridge under mono as a child process, pointed at the
 * stub API either by arguments or by a faked install folder, and then speak its binary protocol
 * over loopback TCP. Puente owns the process and collects its standard output, which tests check
 * for log lines and exit codes, while Cliente wraps one TCP connection. Each request is a command
 * byte followed by its fields, and each reply starts with a status byte, 1 on success and 0 on
 * failure, then a string, or raw output bytes for a successful exchange. Bridge and stub paths
 * come from the test output folder, so both must be built in the same configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PuenteS7Sim.Tests
{
    /// <summary>
    /// Arrancan el exe real bajo Mono con el sustituto de la API y le hablan su protocolo por
    /// loopback.
    /// </summary>
    public class PuenteTests
    {
        const string ARCHIVO_API = "Siemens.Simatic.Simulation.Runtime.Api.x64.dll";
        const string SIN_INSTANCIA = "No hay instancia conectada";
        //tests/bin/<configuración>/net10.0/
        static readonly string Salida = AppContext.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// Salida ends in tests/bin/&lt;config&gt;/net10.0, so its parent's name is the
        /// configuration, e.g. Debug, and four levels up is the repository root.
        /// </summary>
        static readonly string Config = Path.GetFileName(Path.GetDirectoryName(Salida));
        static readonly string Raiz = Path.GetFullPath(Path.Combine(Salida, "../../../.."));
        static readonly string Api = Path.Combine(Raiz, "stubs/bin", Config, "net48", ARCHIVO_API);

        sealed class Puente : IDisposable
        {
            public readonly Process Proceso = new Process();
            /// <summary>
            /// Picked when the object is created; only the default arguments pass it to the bridge.
            /// </summary>
            public readonly int Puerto = PuertoLibre();
            readonly StringBuilder salida = new StringBuilder();

            //arranca el puente y espera a que escuche o termine
            public Puente(string argumentos = null, string carpeta = null)
            {
                string exe = Path.Combine(Raiz, "src/bin", Config, "net48/PuenteS7Sim.exe");
                // Null selects the stub API and this object's port; an empty string starts the
                // bridge with no arguments at all.
                argumentos = argumentos ?? "--api \"" + Api + "\" --puerto " + Puerto;
                Proceso.StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos)
                {
                    RedirectStandardOutput = true,
                    WorkingDirectory = carpeta ?? Raiz
                };
                // Lines arrive on another thread while the test thread polls Texto, so both lock
                // the same builder.
                Proceso.OutputDataReceived += (o, e) => { lock (salida) salida.AppendLine(e.Data); };
                Proceso.Start();
                Proceso.BeginOutputReadLine();
                // Polls at most 600 times every 50 ms, about 30 s, and stops early on the ready
                // line or on exit, so exit-code tests return as soon as the bridge stops.
                for (int i = 0; i < 600 && !Texto.Contains("Esperando al simulador...") && !Proceso.HasExited; i++)
                    Thread.Sleep(50);
                // The parameterless wait also lets the asynchronous output reader finish, so Texto
                // holds every line before the test checks it.
                if (Proceso.HasExited) Proceso.WaitForExit();
            }

            public string Texto { get { lock (salida) return salida.ToString(); } }

            public void Dispose()
            {
                if (!Proceso.HasExited) Proceso.Kill();
                Proceso.Dispose();
            }
        }

        sealed class Cliente : IDisposable
        {
            readonly TcpClient tcp;
            public readonly BinaryReader R;
            public readonly BinaryWriter W;

            public Cliente(Puente puente)
            {
                tcp = new TcpClient("127.0.0.1", puente.Puerto);
                // A silent bridge makes reads throw after 10 s instead of hanging the test.
                tcp.ReceiveTimeout = 10000;
                // Strings go with a 7-bit encoded length prefix and numbers little-endian, the
                // framing these tests expect from the bridge.
                R = new BinaryReader(tcp.GetStream(), Encoding.UTF8);
                W = new BinaryWriter(tcp.GetStream(), Encoding.UTF8);
            }

            //envía un comando con texto y devuelve (estado, texto)
            public (byte, string) Texto(byte cmd, string texto = null)
            {
                W.Write(cmd);
                // Commands without text, such as 3 for state, send only the command byte.
                if (texto != null) W.Write(texto);
                W.Flush();
                return (R.ReadByte(), R.ReadString());
            }

            public byte[] Intercambio(ushort offEnt, byte[] entradas, ushort offSal, ushort largoSal)
            {
                // Exchange frame: command 2, input offset, input length, input bytes, output
                // offset, output length, each number a 16-bit value.
                W.Write((byte)2);
                W.Write(offEnt);
                W.Write((ushort)entradas.Length);
                W.Write(entradas);
                W.Write(offSal);
                W.Write(largoSal);
                W.Flush();
                // A successful reply has no length prefix: exactly largoSal output bytes follow
                // the status byte.
                Assert.Equal(1, R.ReadByte());
                return R.ReadBytes(largoSal);
            }

            public void Dispose() { tcp.Dispose(); }
        }

        static int PuertoLibre()
        {
            // Binding port 0 lets the OS choose a free loopback port, which is released again so
            // the bridge can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        [Fact]
        public void Conectar_responde_el_estado_de_la_instancia()
        {
            using (Puente p = new Puente())
            using (Cliente c = new Cliente(p))
                Assert.Equal(((byte)1, "Run"), c.Texto(1, "PLC1"));
        }

        [Fact]
        public void Intercambio_escribe_entradas_y_lee_exactamente_las_salidas_pedidas()
        {
            using (Puente p = new Puente())
            using (Cliente c = new Cliente(p))
            {
                c.Texto(1, "PLC1");
                // The stub copies inputs 7, 8, 9 at offset 10 to the same output offsets, so 8
                // bytes read from offset 8 give two zeros, 7, 8, 9 and three zeros.
                Assert.Equal(new byte[] { 0, 0, 7, 8, 9, 0, 0, 0 }, c.Intercambio(10, new byte[] { 7, 8, 9 }, 8, 8));
                //sin entradas solo se leen las salidas: lo escrito antes sigue ahí
                Assert.Equal(new byte[] { 7, 8, 9 }, c.Intercambio(0, new byte[0], 10, 3));
            }
        }

        [Fact]
        public void Estado_responde_el_estado_de_la_instancia_conectada()
        {
            using (Puente p = new Puente())
            using (Cliente c = new Cliente(p))
            {
                c.Texto(1, "PLC1");
                Assert.Equal(((byte)1, "Run"), c.Texto(3));
            }
        }

        [Fact]
        public void Sin_instancia_los_comandos_fallan_y_un_conectar_fallido_no_deja_ninguna()
        {
            using (Puente p = new Puente())
            using (Cliente c = new Cliente(p))
            {
                Assert.Equal(((byte)0, SIN_INSTANCIA), c.Texto(3));
                // Built by hand because Intercambio asserts success: command 2, input offset 0,
                // length 1, data byte 5, output offset 0, length 4. The failure reply holds only
                // the message, no output bytes.
                c.W.Write(new byte[] { 2, 0, 0, 1, 0, 5, 0, 0, 4, 0 });
                c.W.Flush();
                Assert.Equal(0, c.R.ReadByte());
                Assert.Equal(SIN_INSTANCIA, c.R.ReadString());

                // PLC1 connects first, so the empty-name attempt, which the stub rejects, must
                // also drop the instance already held.
                c.Texto(1, "PLC1");
                (byte estado, string mensaje) = c.Texto(1, "");
                Assert.Equal(0, estado);
                Assert.StartsWith("No se pudo conectar a ''", mensaje);
                Assert.Equal(((byte)0, SIN_INSTANCIA), c.Texto(3));
            }
        }

        [Fact]
        public void Comando_desconocido_corta_el_cliente_y_el_siguiente_conserva_la_instancia()
        {
            using (Puente p = new Puente())
            {
                using (Cliente c = new Cliente(p))
                {
                    c.Texto(1, "PLC1");
                    // Writes 42 at input offset 4 and reads no outputs; the stub mirrors the byte
                    // to output offset 4.
                    c.Intercambio(4, new byte[] { 42 }, 0, 0);
                    c.W.Write((byte)99);
                    c.W.Flush();
                    // 99 is no command; a read returning 0 bytes shows the bridge closed this
                    // connection.
                    Assert.Equal(0, c.R.BaseStream.Read(new byte[1], 0, 1));
                }
                using (Cliente c = new Cliente(p))
                {
                    // Without any connect command, this new connection still sees Run and the
                    // mirrored byte, so the instance outlives the client.
                    Assert.Equal(((byte)1, "Run"), c.Texto(3));
                    Assert.Equal(new byte[] { 42 }, c.Intercambio(0, new byte[0], 4, 1));
                }
            }
        }

        [Fact]
        public void Busca_la_version_instalada_mas_nueva_que_carga()
        {
            //en Linux la barra invertida es un carácter más del nombre de la carpeta
            string carpeta = Directory.CreateTempSubdirectory().FullName;
            // Not rooted on Linux, so Path.Combine places this tree inside the temporary folder,
            // which becomes the bridge's working directory.
            string bases = Path.Combine(@"C:\Program Files\Common Files", @"Siemens\PLCSIMADV\API");
            foreach (string version in new[] { "5.0", "4.0", "no-es-version" })
                Directory.CreateDirectory(Path.Combine(carpeta, bases, version));
            // 5.0 is the highest version but cannot load, so the bridge must report it and fall
            // back to 4.0; the folder named like no version holds a loadable copy that must not be
            // chosen.
            File.WriteAllText(Path.Combine(carpeta, bases, "5.0", ARCHIVO_API), "no es una DLL");
            File.Copy(Api, Path.Combine(carpeta, bases, "4.0", ARCHIVO_API));
            File.Copy(Api, Path.Combine(carpeta, bases, "no-es-version", ARCHIVO_API));

            // Without --api the bridge has to search the installed versions itself.
            using (Puente p = new Puente("--puerto " + PuertoLibre(), carpeta))
            {
                // The captured log is the failure message, showing why the bridge exited.
                Assert.False(p.Proceso.HasExited, p.Texto);
                Assert.Contains("No se pudo usar " + Path.Combine(bases, "5.0"), p.Texto);
                Assert.Contains("API: " + Path.Combine(bases, "4.0", ARCHIVO_API), p.Texto);
            }
            Directory.Delete(carpeta, true);
        }

        [Fact]
        public void Sin_api_utilizable_termina_con_1()
        {
            string vacia = Directory.CreateTempSubdirectory().FullName;
            // Empty arguments and an empty working folder leave no API to find.
            using (Puente p = new Puente("", vacia))
            {
                Assert.Equal(1, p.Proceso.ExitCode);
                Assert.Contains("ERROR: no se encontró", p.Texto);
            }
            //un --puerto sin valor detrás se ignora
            using (Puente p = new Puente("--api no-existe.dll --puerto", vacia))
            {
                Assert.Equal(1, p.Proceso.ExitCode);
                // The default port 50510 is still reported before loading the missing file fails.
                Assert.Contains("puerto 50510", p.Texto);
                Assert.Contains("ERROR al cargar la API", p.Texto);
            }
            Directory.Delete(vacia);
        }

        [Fact]
        public void Con_el_puerto_ocupado_termina_con_2()
        {
            // Keeping this listener open holds the port for the bridge's whole run, so its bind
            // fails and it exits with 2.
            TcpListener ocupado = new TcpListener(IPAddress.Loopback, 0);
            ocupado.Start();
            int puerto = ((IPEndPoint)ocupado.LocalEndpoint).Port;
            using (Puente p = new Puente("--api \"" + Api + "\" --puerto " + puerto))
                Assert.Equal(2, p.Proceso.ExitCode);
            ocupado.Stop();
        }
    }
}
