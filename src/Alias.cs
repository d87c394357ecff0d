using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using static Hmi_Bridge.Generic;

namespace Hmi_Bridge
{
    /// <summary>
    /// Sistema Alias Universal: genera alias dai nomi delle variabili PLC e OPC UA
    /// e li registra nella collezione Cache.Alias
    /// </summary>
    public static class Alias
    {
        // Statistiche per debug
        private static int _totalMapped = 0;
        /// <summary>
        /// Records only the first registration of each alias; replacements are not added here.
        /// </summary>
        private static List<(string originalName, string alias, string type)> _mappingHistory = new List<(string, string, string)>();

        /// <summary>
        /// Genera l'alias dal nome della variabile e lo registra
        /// </summary>
        public static bool TryMapAlias(Generic variable)
        {
            if (variable == null || string.IsNullOrEmpty(variable.Name))
                return false;

            // Example: "DB_Memory.Tag.Value" gives "Tag.Value", and "DB_FillingPlc.This.X" gives
            // "FillingPlc.X".
            string alias = GenerateAliasFromName(variable.Name);
            if (!string.IsNullOrEmpty(alias))
            {
                // Both branches register and overwrite the alias; only the first use is counted
                // and logged, so the last variable with a given alias wins.
                if (!Cache.Alias.ContainsKey(alias))
                {
                    variable.AliasName = alias;
                    Cache.Alias[alias] = variable;
                    _totalMapped++;
                    _mappingHistory.Add((variable.Name, alias, variable.VarType.ToString()));
                }
                else
                {
                    variable.AliasName = alias;
                    Cache.Alias[alias] = variable;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Genera un alias intelligente dal nome completo della variabile.
        /// Supporta: DB_Memory.Tag.Variable, DB_Memory.Tag[0], DB_Memory.Tag[0].Variable, DB_Memory.Tag[0].Array[1]
        /// </summary>
        private static string GenerateAliasFromName(string varName)
        {
            // The order matters: step 1 needs at least two dots after the prefix, step 2 consumes
            // ".This", and step 3 then removes every remaining "DB_" anywhere in the name.
            if (string.IsNullOrEmpty(varName))
                return null;

            // 1. Rimuove prefisso DB_Memory.
            varName = Regex.Replace(varName, @"^DB_Memory\.(.+\..+)$", "$1");
            // 2. Gestisce il prefisso DB_NomeDB. (es. DB_FillingPlc.This -> FillingPlc.This)
            varName = Regex.Replace(varName, @"^DB_(\w+)\.This", "$1");
            // 3. Rimuove il prefisso DB_ se presente (per coprire notazione semplificata)
            varName = varName.Replace("DB_", "");

            // Alias generation always succeeds for a non-empty name, so TryMapAlias returns false
            // only for a null variable or an empty name.
            return varName;
        }

        /// <summary>
        /// Esporta le mappature in un file di log per debug
        /// </summary>
        public static void ExportMappingFile()
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mapping");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                string filePath = Path.Combine(logDir, "alias_mapping.csv");

                // Formatta come TAG List: Alias -> Variabile PLC
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The columns are tab-separated even though the file extension is .csv.
                sb.AppendLine("ALIAS\tORIGINALE\tTIPO");  // Header come nella TAG List

                if (_mappingHistory.Count > 0)
                {
                    // Ordina per alias per maggiore leggibilità
                    foreach (var mapp in _mappingHistory.OrderBy(m => m.alias))
                    {
                        sb.AppendLine($"{mapp.alias}\t{mapp.originalName}\t{mapp.type}");
                    }
                }

                // Overwrites the previous export each time; failures are logged and not rethrown.
                File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
                Console.WriteLine($"[Alias] ✓ File di mappatura esportato: {filePath}");
                Console.WriteLine($"[Alias] ✓ Totale alias mappati: {_totalMapped}");

            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Alias] ❌ Errore esportazione mapping: {ex.Message}");
            }
        }

        /// <summary>
        /// Reset contatori e storico per nuovo ciclo di mappatura
        /// </summary>
        public static void Reset()
        {
            // Clears only the statistics; Cache.Alias and the AliasName of each variable are not
            // touched.
            _totalMapped = 0;
            _mappingHistory.Clear();
        }

    }
}
