/*
 * Loads the variables JSON into the shared Cache and turns on OPC UA simulation. It then writes a
 * speed value and prints every cached variable with its formatted value.
 */
using System;
using System.IO;
using Hmi_Bridge.Services;

namespace Hmi_Bridge.Example
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // The first command-line argument is the file path; without one, variables.json beside
            // the executable is used.
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "variables.json");
            // Main is synchronous, so it blocks here until the cache is filled; the write below
            // needs the variable to exist.
            new VariablesJsonService().LoadIntoCache(file).Wait();

            // Nessun PLC collegato: in simulazione la scrittura OPC UA va direttamente nel valore
            Cache.OpcUaSimulation = true;
            Cache.UpdateVariableValue("DB_Line.Speed", "42.5");

            foreach (var variable in Cache.Variables.Values)
            {
                Console.WriteLine($"{variable.DisplayName} = {variable.ToStringFormat()}");
            }
        }
    }
}
