// SUSTITUTO de la API del runtime de simulación: no es la API real ni parte de ella. Es una
// DLL mínima, escrita solo a partir de las llamadas de src/Program.cs, para que el puente
// arranque y trabaje en máquinas sin el runtime instalado. Su programa de PLC simulado copia la
// imagen de entradas a la de salidas.
using System;
using System.Collections.Generic;

namespace Siemens.Simatic.Simulation.Runtime
{
    public static class SimulationRuntimeManager
    {
        //las instancias se guardan por nombre: el mismo nombre llega a la misma memoria
        static readonly Dictionary<string, Instancia> instancias = new Dictionary<string, Instancia>();

        public static IInstance CreateInterface(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) throw new ArgumentException("El nombre de la instancia está vacío");
            Instancia i;
            if (!instancias.TryGetValue(nombre, out i)) instancias[nombre] = i = new Instancia();
            return i;
        }
    }

    public interface IInstance
    {
        Area InputArea { get; }
        Area OutputArea { get; }
        string OperatingState { get; }
    }

    class Instancia : IInstance
    {
        public Area OutputArea { get; private set; }
        public Area InputArea { get; private set; }
        public string OperatingState { get { return "Run"; } }

        public Instancia()
        {
            OutputArea = new Area(null);
            InputArea = new Area(OutputArea);
        }
    }

    public class Area
    {
        readonly byte[] imagen = new byte[65536];
        readonly Area salidas;   //imagen a la que el programa simulado copia esta

        internal Area(Area salidas) { this.salidas = salidas; }

        public byte[] ReadBytes(uint offset, uint count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(imagen, offset, bytes, 0, count);
            return bytes;
        }

        public void WriteBytes(uint offset, byte[] data)
        {
            Array.Copy(data, 0, imagen, offset, data.Length);
            //ciclo del programa simulado: entradas -> salidas
            if (salidas != null) salidas.WriteBytes(offset, data);
        }
    }
}
