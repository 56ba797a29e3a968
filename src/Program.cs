/*
 * Runs a loopback TCP bridge between a client it calls the simulator and a PLCSIM Advanced
 * instance, reaching the Siemens runtime API only through reflection. Main picks the API DLL,
 * either the one forced with --api or those found by BuscarApis with the newest first, loads the
 * manager and instance types, then serves one client at a time through Atender. Each request is
 * one command byte plus its payload, and each reply is a status byte plus data. A successful
 * connect fills the shared static fields (instance, input and output areas, byte methods, state
 * property), which exchange and state requests then depend on. Those fields are not reset when a
 * client disconnects, so a later client keeps using the last connected instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace PuenteS7Sim
{
    static class Program
    {
        /// <summary>
        /// BuscarApis looks for this file inside each version folder, and Main names it in the
        /// error when no install is found.
        /// </summary>
        const string ARCHIVO_API = "Siemens.Simatic.Simulation.Runtime.Api.x64.dll";

        //Comandos del protocolo del puente
        /// <summary>
        /// All text fields are BinaryWriter strings: UTF-8 with a 7-bit encoded length prefix.
        /// Every reply starts with a status byte, 1 for success or 0 for failure, and on failure a
        /// text message follows.
        /// </summary>
        const byte CMD_CONECTAR     = 1;   //[texto nombre] -> [byte estado][texto info]
        /// <summary>
        /// BinaryReader reads the u16 values little-endian. On success the reply is status 1
        /// followed by exactly largoS raw bytes with no length prefix, so the client must already
        /// know the length it asked for.
        /// </summary>
        const byte CMD_INTERCAMBIO  = 2;   //[u16 offE][u16 largoE][bytes][u16 offS][u16 largoS] -> [bytes]
        /// <summary>
        /// Replies with status 1 and the operating state as text, or with the usual failure reply.
        /// </summary>
        const byte CMD_ESTADO       = 3;   //[] -> [texto estado]

        //---- acceso a la API de Siemens por reflexión (sin referencia en tiempo de compilación)

        static Type tManager, tInstancia;        //tipos de la API
        /// <summary>
        /// Null until a connect succeeds, and set back to null when a connect fails, so
        /// Intercambiar and Estado refuse to run.
        /// </summary>
        static object instancia;                 //IInstance actual
        static object areaEntradas, areaSalidas; //áreas de intercambio de proceso
        /// <summary>
        /// ReadBytes comes from the output area's type and WriteBytes from the input area's type.
        /// </summary>
        static MethodInfo mReadBytes, mWriteBytes;
        static PropertyInfo pEstado;
        /// <summary>
        /// Set before each load attempt, so ResolverDependencia looks for dependencies beside the
        /// DLL currently being loaded.
        /// </summary>
        static string carpetaApi;

        /// <summary>
        /// Returns 1 when no API can be loaded and 2 when the port cannot be opened. Otherwise it
        /// loops forever.
        /// </summary>
        static int Main(string[] args)
        {
            // A --puerto value that is not a number makes int.Parse throw, and that exception ends
            // the program uncaught.
            int puerto = 50510;
            string apiForzada = null;
            // A flag given as the last argument with no value after it is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--puerto" && i + 1 < args.Length) puerto = int.Parse(args[++i]);
                else if (args[i] == "--api" && i + 1 < args.Length) apiForzada = args[++i];
            }

            Console.Title = "PuenteS7Sim - puerto " + puerto;
            Console.WriteLine("PuenteS7Sim  |  puerto " + puerto);

            //las DLLs de la API viven en su carpeta: se resuelven allí
            AppDomain.CurrentDomain.AssemblyResolve += ResolverDependencia;

            // The resolver is registered above, before any load, so the API's own dependencies can
            // be found during LoadFrom and GetType.
            List<string> apis = (apiForzada != null) ? new List<string> { apiForzada } : BuscarApis();
            if (apis.Count == 0)
            {
                Console.WriteLine("ERROR: no se encontró PLCSIM Advanced instalado (falta " + ARCHIVO_API + ").");
                return 1;
            }

            string error = "";
            // Candidates are tried in order. GetType with true throws when a type is missing, so
            // the first DLL that loads and exposes both types wins and break leaves the fields
            // set.
            foreach (string rutaApi in apis)
            {
                try
                {
                    carpetaApi = Path.GetDirectoryName(rutaApi);
                    Assembly asm = Assembly.LoadFrom(rutaApi);
                    tManager = asm.GetType("Siemens.Simatic.Simulation.Runtime.SimulationRuntimeManager", true);
                    tInstancia = asm.GetType("Siemens.Simatic.Simulation.Runtime.IInstance", true);
                    Console.WriteLine("API: " + rutaApi);
                    Console.WriteLine("API cargada: " + asm.GetName().Version);
                    break;
                }
                catch (Exception e)
                {
                    error = Real(e).Message;
                    Console.WriteLine("No se pudo usar " + rutaApi + ": " + error);
                    // Clearing both fields means a failure on the last candidate leaves tManager
                    // null for the check below.
                    tManager = null;
                    tInstancia = null;
                }
            }

            if (tManager == null)
            {
                // error holds only the message from the last candidate tried.
                Console.WriteLine("ERROR al cargar la API de PLCSIM Advanced: " + error);
                return 1;
            }

            TcpListener listener;
            try
            {
                // Binding to loopback accepts only clients on this machine.
                listener = new TcpListener(IPAddress.Loopback, puerto);
                listener.Start();
            }
            catch (SocketException)
            {
                // A SocketException on Start is reported as the port already being taken by
                // another bridge.
                Console.WriteLine("El puerto " + puerto + " está ocupado: ya hay un puente funcionando.");
                return 2;
            }

            Console.WriteLine("Esperando al simulador...");
            while (true)
            {
                // One client is served at a time, and further connections wait in the listener
                // backlog until this session ends.
                TcpClient cliente = listener.AcceptTcpClient();
                cliente.NoDelay = true;
                Console.WriteLine("Simulador conectado.");
                try
                {
                    // Atender returns only by throwing, on end of stream or on an unknown command,
                    // so every disconnect is handled here.
                    Atender(cliente.GetStream());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Simulador desconectado: " + Real(e).Message);
                }
                finally
                {
                    cliente.Close();
                }
            }
        }

        //----------------------------------------------------------------- protocolo

        static void Atender(NetworkStream flujo)
        {
            BinaryReader r = new BinaryReader(flujo, System.Text.Encoding.UTF8);
            BinaryWriter w = new BinaryWriter(flujo, System.Text.Encoding.UTF8);

            while (true)
            {
                // When the client closes the stream, ReadByte throws EndOfStreamException, which
                // ends the session.
                byte cmd = r.ReadByte();

                if (cmd == CMD_CONECTAR)
                {
                    string nombre = r.ReadString();
                    try
                    {
                        Conectar(nombre);
                        string estado = Estado();
                        // Status 1 is written only after both Conectar and Estado succeed.
                        w.Write((byte)1);
                        w.Write(estado);
                        Console.WriteLine("Conectado a la instancia '" + nombre + "' (" + estado + ").");
                    }
                    catch (Exception e)
                    {
                        // Conectar sets instancia before it looks up the areas, so a later failure
                        // would otherwise leave an instance paired with stale areas.
                        instancia = null;
                        EnviarError(w, "No se pudo conectar a '" + nombre + "': " + Real(e).Message);
                    }
                }
                else if (cmd == CMD_INTERCAMBIO)
                {
                    // All four header fields and the input bytes are read before the try, so a
                    // failed exchange still consumes the whole request and the stream stays
                    // aligned.
                    ushort offEnt = r.ReadUInt16();
                    ushort largoEnt = r.ReadUInt16();
                    byte[] entradas = r.ReadBytes(largoEnt);
                    ushort offSal = r.ReadUInt16();
                    ushort largoSal = r.ReadUInt16();

                    try
                    {
                        byte[] salidas = Intercambiar(offEnt, entradas, offSal, largoSal);
                        w.Write((byte)1);
                        // BinaryWriter.Write(byte[]) writes the raw bytes without a length.
                        w.Write(salidas);          //exactamente 'largoSal' bytes
                    }
                    catch (Exception e)
                    {
                        EnviarError(w, Real(e).Message);
                    }
                }
                else if (cmd == CMD_ESTADO)
                {
                    try
                    {
                        string estado = Estado();
                        w.Write((byte)1);
                        w.Write(estado);
                    }
                    catch (Exception e)
                    {
                        EnviarError(w, Real(e).Message);
                    }
                }
                else
                {
                    // The payload length of an unknown command is unknown, so it cannot be
                    // skipped. Throwing drops the client.
                    throw new InvalidDataException("Comando desconocido: " + cmd);
                }

                // One flush per command sends each complete reply before the next request is read.
                w.Flush();
            }
        }

        static void EnviarError(BinaryWriter w, string mensaje)
        {
            // Failure replies are status 0 followed by a text message, with no other data.
            w.Write((byte)0);
            w.Write(mensaje);
            Console.WriteLine("ERROR: " + mensaje);
        }

        //----------------------------------------------------------------- PLCSIM

        static void Conectar(string nombre)
        {
            // CreateInterface is called as a static method, which is why Invocar gets a null
            // target.
            MethodInfo crear = tManager.GetMethod("CreateInterface", new Type[] { typeof(string) });
            if (crear == null) throw new MissingMethodException("SimulationRuntimeManager", "CreateInterface");

            instancia = Invocar(crear, null, nombre);

            //InputArea/OutputArea: propiedades que pueden venir de la interfaz IInstance
            PropertyInfo pIn = BuscarPropiedad(tInstancia, "InputArea");
            PropertyInfo pOut = BuscarPropiedad(tInstancia, "OutputArea");
            // Kept in a static field for Estado to read on later requests.
            pEstado = BuscarPropiedad(tInstancia, "OperatingState");

            // The areas are read once per connect and reused by every exchange.
            areaEntradas = pIn.GetValue(instancia, null);   //datos para el programa del PLC
            areaSalidas = pOut.GetValue(instancia, null);   //datos que produce el programa

            //los métodos de los buffers se buscan por nombre y cantidad de parámetros
            mReadBytes = BuscarMetodo(pOut.PropertyType, "ReadBytes", 2);
            // Each method is matched by name and a count of two parameters. Invocar later converts
            // the int arguments to the parameter types.
            mWriteBytes = BuscarMetodo(pIn.PropertyType, "WriteBytes", 2);
        }

        /// <summary>
        /// Example: offEnt 0 with 4 input bytes, offSal 10, largoSal 2 writes 4 bytes at input
        /// offset 0, then returns 2 bytes read from output offset 10. Empty input skips the write,
        /// and largoSal 0 returns an empty array.
        /// </summary>
        static byte[] Intercambiar(int offEnt, byte[] entradas, int offSal, int largoSal)
        {
            if (instancia == null) throw new InvalidOperationException("No hay instancia conectada");

            if (entradas.Length > 0)
                Invocar(mWriteBytes, areaEntradas, offEnt, entradas);

            byte[] salidas = new byte[largoSal];
            if (largoSal > 0)
            {
                // A short or null result leaves the remaining bytes at zero and any extra bytes
                // are dropped, so the reply length always equals largoSal.
                object leido = Invocar(mReadBytes, areaSalidas, offSal, largoSal);
                if (leido != null)
                {
                    byte[] bytes = (byte[])leido;
                    Array.Copy(bytes, salidas, Math.Min(bytes.Length, salidas.Length));
                }
            }
            return salidas;
        }

        static string Estado()
        {
            if (instancia == null) throw new InvalidOperationException("No hay instancia conectada");
            object estado = pEstado.GetValue(instancia, null);
            // Replies "?" when the property returns null.
            return estado != null ? estado.ToString() : "?";
        }

        //Invoca un método de la API convirtiendo cada argumento primitivo al tipo del parámetro (int→UInt32, …)
        static object Invocar(MethodInfo metodo, object objetivo, params object[] argumentos)
        {
            ParameterInfo[] parametros = metodo.GetParameters();
            object[] convertidos = new object[argumentos.Length];
            for (int i = 0; i < argumentos.Length; i++)
            {
                Type tipoArg = parametros[i].ParameterType;
                object valor = argumentos[i];
                // Only primitive parameters are converted. For example, an int 10 becomes UInt32
                // 10 when the parameter is UInt32, while a byte[] or a string is passed unchanged.
                if (valor != null && tipoArg.IsPrimitive && valor.GetType() != tipoArg)
                    valor = Convert.ChangeType(valor, tipoArg);
                convertidos[i] = valor;
            }
            try
            {
                return metodo.Invoke(objetivo, convertidos);
            }
            catch (TargetInvocationException e)
            {
                // Rethrowing the inner exception lets callers and Real report the API's own error.
                throw e.InnerException ?? e;
            }
        }

        //Busca una propiedad en el tipo real y, de no estar, en sus interfaces
        static PropertyInfo BuscarPropiedad(Type tipo, string nombre)
        {
            // Type.GetProperty on an interface type does not search the interfaces it inherits, so
            // those are searched one by one below.
            PropertyInfo p = tipo.GetProperty(nombre);
            if (p != null) return p;
            foreach (Type i in tipo.GetInterfaces())
            {
                p = i.GetProperty(nombre);
                if (p != null) return p;
            }
            throw new MissingMemberException(tipo.Name, nombre);
        }

        //Busca el primer método del tipo (o de sus interfaces) con ese nombre y cantidad de parámetros
        static MethodInfo BuscarMetodo(Type tipo, string nombre, int cantidadParametros)
        {
            // The type itself comes first, so its own method is chosen before one from an
            // interface.
            Type[] tipos = new Type[tipo.GetInterfaces().Length + 1];
            tipos[0] = tipo;
            tipo.GetInterfaces().CopyTo(tipos, 1);

            foreach (Type t in tipos)
            {
                foreach (MethodInfo m in t.GetMethods())
                {
                    // When several matching two-parameter overloads exist, whichever GetMethods
                    // lists first is used.
                    if (m.Name == nombre && m.GetParameters().Length == cantidadParametros)
                        return m;
                }
            }
            throw new MissingMethodException(tipo.Name, nombre);
        }

        //Busca todas las instalaciones de PLCSIMADV y devuelve las DLL de la API, la más nueva primero
        static List<string> BuscarApis()
        {
            List<KeyValuePair<Version, string>> encontradas = new List<KeyValuePair<Version, string>>();

            List<string> carpetasComunes = new List<string>();
            // The special folders and the fixed paths may coincide. Empty and duplicate entries
            // are dropped below.
            string[] posibles = {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                @"C:\Program Files (x86)\Common Files",
                @"C:\Program Files\Common Files"
            };
            foreach (string p in posibles)
            {
                if (!string.IsNullOrEmpty(p) && !carpetasComunes.Contains(p)) carpetasComunes.Add(p);
            }

            foreach (string comunes in carpetasComunes)
            {
                // The expected layout is <common files>\Siemens\PLCSIMADV\API\<version>\ followed
                // by the API DLL.
                string bases = Path.Combine(comunes, @"Siemens\PLCSIMADV\API");
                if (!Directory.Exists(bases)) continue;
                string[] versiones;
                // An unreadable base folder is skipped rather than aborting the search.
                try { versiones = Directory.GetDirectories(bases); }
                catch (Exception) { continue; }

                foreach (string versionDir in versiones)
                {
                    string dll = Path.Combine(versionDir, ARCHIVO_API);
                    if (!File.Exists(dll)) continue;
                    Version v;
                    // A folder name that does not parse as a version counts as 0.0 and sorts last.
                    // For example, folders "4.0", "5.0" and "x" order as 5.0, 4.0, x.
                    if (!Version.TryParse(Path.GetFileName(versionDir), out v)) v = new Version(0, 0);
                    bool repetida = false;
                    foreach (KeyValuePair<Version, string> e in encontradas)
                    {
                        // The same DLL reached through two base folders is kept once, comparing
                        // paths case-insensitively.
                        if (string.Equals(e.Value, dll, StringComparison.OrdinalIgnoreCase)) repetida = true;
                    }
                    if (!repetida) encontradas.Add(new KeyValuePair<Version, string>(v, dll));
                }
            }

            encontradas.Sort(delegate(KeyValuePair<Version, string> a, KeyValuePair<Version, string> b)
            {
                // Comparing b with a sorts descending.
                return b.Key.CompareTo(a.Key); //la más nueva primero
            });
            List<string> rutas = new List<string>();
            foreach (KeyValuePair<Version, string> e in encontradas) rutas.Add(e.Value);
            return rutas;
        }

        /// <summary>
        /// Runs when the runtime cannot find an assembly. A request for "Foo, Version=...,
        /// Culture=neutral" looks for Foo.dll in carpetaApi, and null lets the normal load failure
        /// proceed.
        /// </summary>
        static Assembly ResolverDependencia(object origen, ResolveEventArgs e)
        {
            //las dependencias de la API se buscan en la misma carpeta que ella
            string nombre = new AssemblyName(e.Name).Name + ".dll";
            string ruta = Path.Combine(carpetaApi, nombre);
            if (File.Exists(ruta)) return Assembly.LoadFrom(ruta);
            return null;
        }

        //Desenvuelve las TargetInvocationException de la reflexión hasta encontrar la excepción real
        static Exception Real(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // Any exception that is not a TargetInvocationException, or one without an inner
            // exception, is returned as is.
            return ex;
        }
    }
}
