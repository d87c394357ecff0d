/*
 * Loads a JSON file describing a tree of OPC UA nodes, keeps that tree in memory and turns its
 * leaf variables into entries of the static Cache. LoadVariablesAsync reads the file, or writes a
 * fresh one holding an OpcUa root with PlcDataTypes and PlcVariables children, and reuses the held
 * tree until the file's write time moves past the last load or save. LoadIntoCache then drops
 * plain nodes shadowed by indexed siblings, saves if anything changed, clears the OPC UA part of
 * Cache and walks PlcVariables depth first. Each leaf's settings come from its own comma-separated
 * config string layered over the matching member config under PlcDataTypes, and they decide its
 * type, range and flags. After the walk, Alias exports its mapping file and the static
 * OnVariablesLoaded event fires.
 */
using Hmi_Bridge.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Hmi_Bridge.Services
{
    public class VariablesJsonService
    {
        /// <summary>
        /// Tree from the last successful load or save; every getter below reads it, so they return
        /// null or empty results until LoadVariablesAsync or SaveDataAsync has run.
        /// </summary>
        private VariablesJson _loadedData;
        /// <summary>
        /// Static, so subscribers hear about loads from any instance; raised only at the end of a
        /// LoadIntoCache run that got data and threw nothing.
        /// </summary>
        public static event Action OnVariablesLoaded;
        /// <summary>
        /// Compared against the file's LastWriteTime to decide whether to re-read; MinValue
        /// guarantees the first existing file is read.
        /// </summary>
        private DateTime _lastLoadTime = DateTime.MinValue;
        /// <summary>
        /// Written only by LogProgress, which uses it to rate-limit progress updates to about one
        /// per second.
        /// </summary>
        private DateTime _lastProgressLog = DateTime.MinValue;

        public VariablesJsonService()
        {
        }

        /// <summary>
        /// Returns the held tree when the file has not been written since the last load or save,
        /// otherwise re-parses it; returns null on any failure, including a failed save of a newly
        /// created structure.
        /// </summary>
        public async Task<VariablesJson> LoadVariablesAsync(string FullFileVariablesJson)
        {
            try
            {
                Console.WriteLine($"[VariablesJsonService] Variables path: {FullFileVariablesJson}");

                // A missing file is not an error: an empty skeleton is written at that path and
                // returned, so the next call finds the file.
                if (!File.Exists(FullFileVariablesJson))
                {
                    Console.WriteLine($"[VariablesJsonService] ⚠️ File variables.json non trovato: {FullFileVariablesJson}");
                    _loadedData = CreateEmptyStructure();
                    await SaveDataAsync(_loadedData, FullFileVariablesJson);
                    return _loadedData;
                }

                var fileInfo = new FileInfo(FullFileVariablesJson);
                // SaveDataAsync sets _lastLoadTime to the current time, so a file just written by
                // this service is not parsed again on the next call.
                if (_loadedData != null && fileInfo.LastWriteTime <= _lastLoadTime)
                {
                    return _loadedData;
                }

                Console.WriteLine($"[VariablesJsonService] 📥 Caricamento variables.json...");
                var json = File.ReadAllText(FullFileVariablesJson);

                // Case-insensitive matching lets both camelCase files written by SaveDataAsync and
                // PascalCase files deserialize into the same properties.
                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    PropertyNameCaseInsensitive = true
                };

                _loadedData = JsonSerializer.Deserialize<VariablesJson>(json, options);

                // A null result (for example a JSON literal null) or a missing Structure list
                // replaces the file with the default skeleton; otherwise missing root nodes are
                // repaired in memory only, without saving.
                if (_loadedData?.Structure == null)
                {
                    _loadedData = CreateEmptyStructure();
                    await SaveDataAsync(_loadedData, FullFileVariablesJson);
                }
                else
                {
                    EnsureRootNodes(_loadedData);
                }

                // The file's write time rather than the current time is stored, so a later
                // external edit with any newer timestamp triggers a reload.
                _lastLoadTime = fileInfo.LastWriteTime;
                return _loadedData;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VariablesJsonService] ❌ Errore durante caricamento variables.json: {ex.Message}");
                // The held data stays as it was; null tells the caller that nothing was loaded.
                return null;
            }
        }

        /// <summary>
        /// Builds the default tree: one level-0 OpcUa root whose two level-1 children, PlcDataTypes
        /// then PlcVariables, start empty; relies on VariablesJson creating its Structure list.
        /// </summary>
        private VariablesJson CreateEmptyStructure()
        {
            var data = new VariablesJson();

            // Crea OpcUa root con i due figli
            var opcuaRoot = new NodeJson
            {
                Name = "OpcUa",
                DataType = "Root",
                Level = 0,
                FullPath = "OpcUa",
                IsLeaf = false,
                Config = "",
                Children = new List<NodeJson>()
            };

            // Figli: PlcDataTypes e PlcVariables
            var plcDataTypesNode = new NodeJson
            {
                Name = "PlcDataTypes",
                DataType = "Root",
                Level = 1,
                FullPath = "OpcUa.PlcDataTypes",
                IsLeaf = false,
                Config = "",
                Children = new List<NodeJson>()
            };

            var plcVariablesNode = new NodeJson
            {
                Name = "PlcVariables",
                DataType = "Root",
                Level = 1,
                FullPath = "OpcUa.PlcVariables",
                IsLeaf = false,
                Config = "",
                Children = new List<NodeJson>()
            };

            opcuaRoot.Children.Add(plcDataTypesNode);
            opcuaRoot.Children.Add(plcVariablesNode);

            data.Structure.Add(opcuaRoot);
            return data;
        }

        /// <summary>
        /// Repairs a parsed tree in place: adds an OpcUa root if no top-level node has that name,
        /// then adds whichever of the two child roots is missing, leaving existing nodes untouched.
        /// </summary>
        private void EnsureRootNodes(VariablesJson data)
        {
            // Trova o crea OpcUa root
            var opcuaRoot = data.Structure.FirstOrDefault(n => n.Name == "OpcUa");
            if (opcuaRoot == null)
            {
                opcuaRoot = new NodeJson
                {
                    Name = "OpcUa",
                    DataType = "Root",
                    Level = 0,
                    FullPath = "OpcUa",
                    IsLeaf = false,
                    Config = "",
                    Children = new List<NodeJson>()
                };
                data.Structure.Add(opcuaRoot);
            }

            // Assicura che i figli PlcDataTypes e PlcVariables esistano
            bool hasPlcDataTypes = opcuaRoot.Children?.Any(n => n.Name == "PlcDataTypes") == true;
            // The == true comparison turns a null Children list into false, so both flags are
            // computed safely before the list is created below.
            bool hasPlcVariables = opcuaRoot.Children?.Any(n => n.Name == "PlcVariables") == true;

            if (opcuaRoot.Children == null)
            {
                opcuaRoot.Children = new List<NodeJson>();
            }

            if (!hasPlcDataTypes)
            {
                var plcDataTypesNode = new NodeJson
                {
                    Name = "PlcDataTypes",
                    DataType = "Root",
                    Level = 1,
                    FullPath = "OpcUa.PlcDataTypes",
                    IsLeaf = false,
                    Config = "",
                    Children = new List<NodeJson>()
                };
                // Inserting at index 0 keeps PlcDataTypes ahead of PlcVariables; for example
                // children [PlcVariables] become [PlcDataTypes, PlcVariables].
                opcuaRoot.Children.Insert(0, plcDataTypesNode);
            }

            if (!hasPlcVariables)
            {
                var plcVariablesNode = new NodeJson
                {
                    Name = "PlcVariables",
                    DataType = "Root",
                    Level = 1,
                    FullPath = "OpcUa.PlcVariables",
                    IsLeaf = false,
                    Config = "",
                    Children = new List<NodeJson>()
                };
                opcuaRoot.Children.Add(plcVariablesNode);
            }
        }

        /// <summary>
        /// Writes the tree as indented camelCase JSON, creating the target folder first, and makes
        /// it the held tree; unlike the load path it rethrows failures after logging them.
        /// </summary>
        public async Task SaveDataAsync(VariablesJson data, string FullFileVariablesJson)
        {
            try
            {
                var directory = Path.GetDirectoryName(FullFileVariablesJson);
                // A bare file name such as variables.json has an empty directory part, so no
                // folder is created and the file lands in the current working directory.
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                };

                var json = JsonSerializer.Serialize(data, options);
                File.WriteAllText(FullFileVariablesJson, json);
                _loadedData = data;
                // Stamping the current time makes the write just performed look already loaded to
                // LoadVariablesAsync.
                _lastLoadTime = DateTime.Now;
                Console.WriteLine($"[VariablesJsonService] ✅ File variables.json salvato: {FullFileVariablesJson}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VariablesJsonService] ❌ Errore durante salvataggio variables.json: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Looks for PlcDataTypes under the OpcUa root first and falls back to a top-level node of
        /// that name, so trees with either layout work.
        /// </summary>
        public NodeJson GetPlcDataTypesRoot()
        {
            var opcuaRoot = _loadedData?.Structure?.FirstOrDefault(n => n.Name == "OpcUa");
            return opcuaRoot?.Children?.FirstOrDefault(n => n.Name == "PlcDataTypes") 
                   ?? _loadedData?.Structure?.FirstOrDefault(n => n.Name == "PlcDataTypes");
        }

        /// <summary>
        /// Same lookup order as GetPlcDataTypesRoot, for the PlcVariables node.
        /// </summary>
        public NodeJson GetPlcVariablesRoot()
        {
            var opcuaRoot = _loadedData?.Structure?.FirstOrDefault(n => n.Name == "OpcUa");
            return opcuaRoot?.Children?.FirstOrDefault(n => n.Name == "PlcVariables")
                   ?? _loadedData?.Structure?.FirstOrDefault(n => n.Name == "PlcVariables");
        }

        public List<NodeJson> GetPlcDataTypes()
        {
            // When the root is missing a new empty list is returned, so items added to it are not
            // stored in the tree.
            return GetPlcDataTypesRoot()?.Children ?? new List<NodeJson>();
        }

        public List<NodeJson> GetPlcVariables()
        {
            return GetPlcVariablesRoot()?.Children ?? new List<NodeJson>();
        }

        /// <summary>
        /// Rimuove nodi "This" duplicati quando esiste già un array UDT corrispondente
        /// </summary>
        private bool CleanupDuplicateThisNodes(VariablesJson data)
        {
            // Walks every top-level node and ORs the per-subtree results, so one removal anywhere
            // makes the whole result true.
            bool hasChanges = false;

            if (data?.Structure == null) return false;

            foreach (var node in data.Structure)
            {
                hasChanges |= CleanupNodeRecursive(node);
            }

            return hasChanges;
        }

        /// <summary>
        /// Removes a child whose name has no bracket when a sibling's name starts with that name
        /// plus "["; for children Trend, Trend[0], Trend[1], Trend is removed, while Trend with
        /// only TrendX[0] beside it stays.
        /// </summary>
        private bool CleanupNodeRecursive(NodeJson node)
        {
            bool hasChanges = false;

            if (node.Children == null || node.Children.Count == 0)
                return false;

            // Removals are collected first because removing from node.Children while the foreach
            // enumerates it would throw.
            var childrenToRemove = new List<NodeJson>();

            foreach (var child in node.Children)
            {
                // Controlla se questo nodo è un duplicato di un array
                if (!string.IsNullOrEmpty(child.Name) && !child.Name.Contains("["))
                {
                    // Cerca se esiste un array con questo nome base (es: Trend[0] per Trend)
                    bool hasArrayVersion = node.Children.Any(s =>
                        s.Name != child.Name &&
                        s.Name.StartsWith(child.Name + "["));

                    if (hasArrayVersion)
                    {
                        Console.WriteLine($"[VariablesJsonService] 🗑️ Rimozione nodo duplicato: '{child.FullPath}' (esistono {child.Name}[n])");
                        childrenToRemove.Add(child);
                        hasChanges = true;
                    }
                }
            }

            // Rimuovi i nodi duplicati
            foreach (var child in childrenToRemove)
            {
                node.Children.Remove(child);
            }

            // Ricorsione sui figli rimanenti
            foreach (var child in node.Children.ToList())
            {
                hasChanges |= CleanupNodeRecursive(child);
            }

            return hasChanges;
        }

        /// <summary>
        /// Rebuilds the OPC UA part of the cache from the file; must run after the file exists or
        /// is creatable, and any failure is logged and swallowed, so callers get no exception and
        /// no event.
        /// </summary>
        public async Task LoadIntoCache(string FullFileVariablesJson)
        {
            try
            {
                Console.WriteLine($"[VariablesJsonService] 🔄 Inizio LoadIntoCache...");

                var data = await LoadVariablesAsync(FullFileVariablesJson);
                if (data == null)
                {
                    Console.WriteLine("[VariablesJsonService] ❌ Nessun dato caricato da LoadVariablesAsync()");
                    return;
                }

                // PULIZIA: Rimuovi nodi duplicati "This" quando esiste gia' l'array UDT
                Console.WriteLine("[VariablesJsonService] 🧹 Pulizia nodi 'This' duplicati...");
                // Cleanup runs on the tree returned by LoadVariablesAsync, which is the held tree
                // itself, so the cleaned structure is also what the getters below see, even when
                // the save is skipped.
                bool hasChanges = CleanupDuplicateThisNodes(data);
                if (hasChanges)
                {
                    Console.WriteLine("[VariablesJsonService] 💾 Salvataggio JSON pulito...");
                    await SaveDataAsync(data, FullFileVariablesJson);
                }

                Console.WriteLine("[VariablesJsonService] 🧹 Pulizia cache OPC UA...");
                // The cache is cleared before re-adding, so the existence check in
                // LoadNodeIntoCache only catches duplicates within this one file.
                Cache.ClearAllOpcUa();

                int addedCount = 0;
                int existingCount = 0;
                int processedCount = 0;

                var plcNode = GetPlcVariablesRoot();
                if (plcNode?.Children != null)
                {
                    // Calcola totale variabili per la progressione
                    var totalVariables = 0;
                    // Totals are counted first only to give LogProgress a target; they count
                    // leaves that have a DataType.
                    foreach (var child in plcNode.Children)
                    {
                        totalVariables += CountTotalVariables(child);
                    }

                    Console.WriteLine($"[VariablesJsonService] 📂 Trovati {plcNode.Children.Count} nodi root PLC con {totalVariables} variabili totali da processare...");

                    foreach (var child in plcNode.Children)
                    {
                        // The three counters are passed by ref so every level of the recursion
                        // updates the same totals.
                        LoadNodeIntoCache(child, ref addedCount, ref existingCount, ref processedCount, totalVariables);
                    }
                }
                else
                {
                    Console.WriteLine("[VariablesJsonService] ❌ Nessun nodo PLC trovato in PlcVariablesRoot");
                }

                // Assicura l'ultima progressione
                LogProgress(processedCount, processedCount);

                Console.WriteLine($"[VariablesJsonService] ✅ Processing completato: {addedCount} aggiunte, {existingCount} esistenti");
                Console.WriteLine($"[VariablesJsonService] 📊 Cache aggiornata: {addedCount} variabili aggiunte, {existingCount} già esistenti");

                // Export aggiorna mapping file alias
                Alias.ExportMappingFile();

                OnVariablesLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VariablesJsonService] ❌ Errore durante caricamento nella cache: {ex.Message}");
                Console.WriteLine($"[VariablesJsonService] Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Conta ricorsivamente il numero totale di variabili (leaf nodes)
        /// </summary>
        private int CountTotalVariables(NodeJson node)
        {
            int count = 0;
            if (node.IsLeaf && !string.IsNullOrEmpty(node.DataType))
            {
                count = 1;
            }

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    count += CountTotalVariables(child);
                }
            }

            return count;
        }

        /// <summary>
        /// Aggiorna l'istante dell'ultimo progresso durante il caricamento (ogni 100 variabili o ogni secondo)
        /// </summary>
        private void LogProgress(int processed, int total)
        {
            bool shouldLog = processed % 100 == 0 || processed == total ||
                             DateTime.Now - _lastProgressLog > TimeSpan.FromSeconds(1);

            if (shouldLog)
            {
                _lastProgressLog = DateTime.Now;
            }
        }

        /// <summary>
        /// Depth-first walk that adds each leaf under a PlcVariables node to the cache, using the
        /// merged config of that node, and keeps the three counters current.
        /// </summary>
        private void LoadNodeIntoCache(NodeJson node, ref int addedCount, ref int existingCount, ref int processedCount, int totalCount)
        {
            var mergedConfig = GetMergedConfig(node);

            // Bypass comes from the merged config, so it can be set on the node or inherited from
            // its data type member; values true in any letter case or 1 skip the node and
            // everything below it.
            if ((mergedConfig.ContainsKey("Bypass") &&
                 (mergedConfig["Bypass"].ToLower() == "true" || mergedConfig["Bypass"] == "1")))
            {
                Console.WriteLine($"[VariablesJsonService] 🚫 BYPASS: Saltando nodo/leaf '{node.FullPath}' e struttura sottostante");

                if (node.IsLeaf)
                {
                    processedCount++;
                    LogProgress(processedCount, totalCount);
                }

                // Skipped leaves are still counted so processedCount can reach the total computed
                // earlier.
                if (node.Children != null)
                {
                    CountChildrenForProgress(node, ref processedCount, totalCount);
                }
                return;
            }

            // A node counts as a variable only when flagged as a leaf and it has no children;
            // leaf-flagged nodes with children are not added, but their children are still walked
            // below.
            if (node.IsLeaf && (node.Children == null || node.Children.Count == 0))
            {
                if (!string.IsNullOrEmpty(node.FullPath))
                {
                    processedCount++;

                    // Strips the root prefix to get the cache key, for example
                    // OpcUa.PlcVariables.Motor.Speed becomes Motor.Speed; Replace acts on every
                    // occurrence, not just the start.
                    string variableName = node.FullPath.Replace("OpcUa.PlcVariables.", "").Replace("PlcVariables.", "");

                    // An existing entry is counted and left as is, so the first leaf with a given
                    // name wins.
                    if (Cache.GetVariableByName(variableName) != null)
                    {
                        existingCount++;
                        LogProgress(processedCount, totalCount);
                        return;
                    }

                    if (string.IsNullOrEmpty(node.DataType))
                    {
                        LogProgress(processedCount, totalCount);
                        return;
                    }

                    // One failing variable is logged and skipped without stopping the walk; a
                    // variable that AddVariableToCache skips for isVisible still increments
                    // addedCount because nothing is thrown.
                    try
                    {
                        AddVariableToCache(variableName, node.DataType, mergedConfig);
                        addedCount++;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[VariablesJsonService] ❌ Errore aggiunta variabile {variableName}: {ex.Message}");
                    }

                    LogProgress(processedCount, totalCount);
                }
            }

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    LoadNodeIntoCache(child, ref addedCount, ref existingCount, ref processedCount, totalCount);
                }
            }
        }

        /// <summary>
        /// Counts the leaf-flagged descendants of a bypassed node for progress; unlike
        /// CountTotalVariables it also counts leaves without a DataType.
        /// </summary>
        private void CountChildrenForProgress(NodeJson node, ref int processedCount, int totalCount)
        {
            if (node.Children == null) return;

            foreach (var child in node.Children)
            {
                if (child.IsLeaf)
                {
                    processedCount++;
                    LogProgress(processedCount, totalCount);
                }

                if (child.Children != null)
                {
                    CountChildrenForProgress(child, ref processedCount, totalCount);
                }
            }
        }

        /// <summary>
        /// Parses entries of the form key:value separated by commas, trimming both sides; for
        /// min:0, max:100,unit:bar the result is min=0, max=100, unit=bar.
        /// </summary>
        private Dictionary<string, string> ParseConfig(string config)
        {
            var configDict = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(config)) return configDict;

            var pairs = config.Split(',');
            foreach (var pair in pairs)
            {
                // Pairs without exactly one colon are dropped, so a:b:c or a bare flag is ignored;
                // a repeated key keeps its last value.
                var keyValue = pair.Split(':');
                if (keyValue.Length == 2)
                {
                    configDict[keyValue[0].Trim()] = keyValue[1].Trim();
                }
            }
            return configDict;
        }

        /// <summary>
        /// Reads min and max from the config over the given defaults, using current-culture
        /// parsing, and swaps them when reversed; for INT with min:50,max:10 the result is (10,
        /// 50).
        /// </summary>
        private (double Min, double Max) GetMinMaxValues(Dictionary<string, string> config, double defaultMin, double defaultMax)
        {
            double min = defaultMin;
            double max = defaultMax;

            try
            {
                if (config.ContainsKey("min") && !string.IsNullOrEmpty(config["min"]))
                {
                    // A failed TryParse writes 0 into the out variable, so the default has to be
                    // restored explicitly.
                    if (!double.TryParse(config["min"], out min))
                    {
                        Console.WriteLine($"[VariablesJsonService] ⚠️ Valore 'min' non valido: '{config["min"]}', usando default: {defaultMin}");
                        min = defaultMin;
                    }
                }

                if (config.ContainsKey("max") && !string.IsNullOrEmpty(config["max"]))
                {
                    if (!double.TryParse(config["max"], out max))
                    {
                        Console.WriteLine($"[VariablesJsonService] ⚠️ Valore 'max' non valido: '{config["max"]}', usando default: {defaultMax}");
                        max = defaultMax;
                    }
                }

                if (min > max)
                {
                    Console.WriteLine($"[VariablesJsonService] ⚠️ Min ({min}) > Max ({max}), invertendo i valori");
                    var temp = min;
                    min = max;
                    max = temp;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VariablesJsonService] ❌ Errore nel parsing min/max: {ex.Message}, usando valori default");
                min = defaultMin;
                max = defaultMax;
            }

            return (min, max);
        }

        /// <summary>
        /// Creates the cache entry for one leaf with a type chosen from its PLC data type name,
        /// then copies the config flags onto it; config keys are matched case-sensitively.
        /// </summary>
        private void AddVariableToCache(string path, string dataType, Dictionary<string, string> config)
        {
            // Crea la variabile con i metodi esistenti
            var origin = Generic.Origin_.OpcUa;
            // Reads the Writeble key as it stands; the lowercase writeble key handled further down
            // is applied later and wins when both are present.
            bool writable = config.ContainsKey("Writeble") && config["Writeble"].ToLower() == "true";

            // Check isVisible: se false, salta la creazione della variabile
            bool isVisible = !config.ContainsKey("isVisible") || config["isVisible"].ToLower() == "true";
            if (!isVisible)
            {
                Console.WriteLine($"[VariablesJsonService] ⏭️ Variabile saltata per isVisible=false: {path}");
                return;
            }

            // Upper-casing makes the match case-insensitive; integer types get their full native
            // range as the default bounds, for example UINT gets 0 to 65535, and any unlisted type
            // becomes a string entry created with Custom.
            switch (dataType.ToUpper())
            {
                case "BOOL":
                    Cache.AddBoolean(path, origin);
                    break;

                case "INT":
                    var (intMin, intMax) = GetMinMaxValues(config, short.MinValue, short.MaxValue);
                    Cache.AddNumeric(path, Generic.VarType_.Int16, origin, intMin, intMax, "");
                    break;

                case "UINT":
                case "WORD":
                    var (uintMin, uintMax) = GetMinMaxValues(config, 0, ushort.MaxValue);
                    Cache.AddNumeric(path, Generic.VarType_.UInt16, origin, uintMin, uintMax, "");
                    break;

                case "DINT":
                    var (dintMin, dintMax) = GetMinMaxValues(config, int.MinValue, int.MaxValue);
                    Cache.AddNumeric(path, Generic.VarType_.Int32, origin, dintMin, dintMax, "");
                    break;

                case "UDINT":
                    var (udintMin, udintMax) = GetMinMaxValues(config, 0, uint.MaxValue);
                    Cache.AddNumeric(path, Generic.VarType_.UInt32, origin, udintMin, udintMax, "");
                    break;

                case "BYTE":
                    var (byteMin, byteMax) = GetMinMaxValues(config, 0, byte.MaxValue);
                    Cache.AddNumeric(path, Generic.VarType_.UInt16, origin, byteMin, byteMax, "");
                    break;

                case "REAL":
                case "FLOAT":
                    // Floating types have no native range here, so 0 to 1000 is the default unless
                    // min or max are configured.
                    var (realMin, realMax) = GetMinMaxValues(config, 0, 1000);
                    Cache.AddNumeric(path, Generic.VarType_.Float, origin, realMin, realMax, "");
                    break;

                case "LREAL":
                case "DOUBLE":
                    var (lrealMin, lrealMax) = GetMinMaxValues(config, 0, 1000);
                    Cache.AddNumeric(path, Generic.VarType_.Float, origin, lrealMin, lrealMax, "");
                    break;

                case "STRING":
                case "WSTRING":
                    Cache.AddString(path, origin, "");
                    break;

                default:
                    Cache.AddString(path, origin, "Custom");
                    break;
            }

            // Applica le configurazioni aggiuntive alla variabile appena creata
            // NOTA: isVisible è gestito durante la creazione (sopra), non qui
            var variable = Cache.GetVariableByName(path);
            if (variable != null)
            {
                variable.Writable = writable;
                variable.ForcePageRead = false;
                // Applica configurazioni dalla stringa config JSON
                if (config.ContainsKey("writeble")) variable.Writable = config["writeble"].ToLower() == "true";
                if (config.ContainsKey("monitoring")) variable.Monitoring = config["monitoring"].ToLower() == "true";
                // forceRead turns Monitoring off here, but Monitoring is recomputed at the end of
                // this block.
                if (config.ContainsKey("forceRead")) { variable.ForceRead = config["forceRead"].ToLower() == "true"; variable.Monitoring = false; }
                if (config.ContainsKey("usertagsreadonly") && !string.IsNullOrEmpty(config["usertagsreadonly"])) variable.UserTagsReadOnly = config["usertagsreadonly"];
                if (config.ContainsKey("usertagshide") && !string.IsNullOrEmpty(config["usertagshide"])) variable.UserTagsHide = config["usertagshide"];
                if (config.ContainsKey("pageTags") && config["pageTags"] != null) variable.PageTags = config["pageTags"];
                if (config.ContainsKey("preset") && config["preset"] != null) variable.PresetName = config["preset"];
                // Only the exact, case-sensitive texts AlarmOn and AlarmOff map to those states;
                // any other value sets No.
                if (config.ContainsKey("alarm") && config["alarm"] != null)
                {
                    if (config["alarm"] == "AlarmOn") variable.Alarm = Generic.Alarm_.AlarmOn;
                    else if (config["alarm"] == "AlarmOff") variable.Alarm = Generic.Alarm_.AlarmOff;
                    else variable.Alarm = Generic.Alarm_.No;
                }
                if (config.ContainsKey("decimals") && int.TryParse(config["decimals"], out int dec)) variable.Decimal = dec;
                if (config.ContainsKey("unit") && config["unit"] != null) variable.UM = config["unit"];
                if (config.ContainsKey("maxLength") && int.TryParse(config["maxLength"], out int ml)) variable.MaxLength = ml;
                if (config.ContainsKey("placeholder") && config["placeholder"] != null) variable.PlaceHolder = config["placeholder"];
                if (config.ContainsKey("password")) variable.Mask = config["password"].ToLower() == "true";

                // Storage mode Changed and a one-second storage time are applied to every entry,
                // whatever the config says.
                variable.Storage = Generic.Storage_.Changed;
                variable.StorageTimeSec = 1;

                if (config.ContainsKey("storageMode")) variable.StorageMode = config["storageMode"];
                if (config.ContainsKey("storageDays") && int.TryParse(config["storageDays"], out int days)) variable.StorageDays = days;
                if (config.ContainsKey("storageTimeDelay") && int.TryParse(config["storageTimeDelay"], out int tdelay)) variable.StorageTimeDelay = tdelay;
                if (config.ContainsKey("storageMinThreshold") && double.TryParse(config["storageMinThreshold"], out double ts)) variable.StorageMinThreshold = ts;

                if (config.ContainsKey("chart")) variable.ChartEnabled = config["chart"].ToLower() == "true";
                if (config.ContainsKey("table")) variable.TableEnabled = config["table"].ToLower() == "true";
                // Monitoring ends true when any listed condition holds; since ForceRead false is
                // one of them, an entry without forceRead:true is always monitored, while
                // forceRead:true with no other flags gives false only if StorageMode and PageTags
                // hold empty strings.
                variable.Monitoring = (variable.StorageMode != "" || variable.TableEnabled || variable.ChartEnabled || variable.Alarm != Generic.Alarm_.No || variable.ForceRead == false || variable.Monitoring == true || variable.PageTags != "" || variable.Writable == true); 
            }
        }

        /// <summary>
        /// Cerca una configurazione ereditata dalla dichiarazione del PlcDataTypes
        /// </summary>
        private string GetInheritedConfig(string parentDataType, string variableName)
        {
            if (string.IsNullOrEmpty(parentDataType)) return null;

            var plcDataTypes = GetPlcDataTypesRoot();
            if (plcDataTypes?.Children == null) return null;

            var usertype = plcDataTypes.Children.FirstOrDefault(dt => dt.Name == parentDataType);
            if (usertype?.Children == null) return null;

            var dataTypeVariable = usertype.Children.FirstOrDefault(prop => prop.Name == variableName);
            return dataTypeVariable?.Config;
        }

        /// <summary>
        /// Inherited settings are written first and the node's own settings second, so for
        /// inherited min:0,max:100 and node max:50 the result is min 0 and max 50.
        /// </summary>
        private Dictionary<string, string> GetMergedConfig(NodeJson node)
        {
            var mergedConfig = new Dictionary<string, string>();

            // Primo: config ereditata dal PlcDataTypes
            var inheritedConfig = GetInheritedConfig(node.ParentDataType, node.Name);
            if (!string.IsNullOrEmpty(inheritedConfig))
            {
                foreach (var kvp in ParseConfig(inheritedConfig))
                    mergedConfig[kvp.Key] = kvp.Value;
            }

            // Secondo: config specifica del nodo (override)
            foreach (var kvp in ParseConfig(node.Config ?? ""))
                mergedConfig[kvp.Key] = kvp.Value;

            return mergedConfig;
        }

        /// <summary>
        /// Gives the inherited settings alone, without the node's overrides, as a new dictionary
        /// that is empty when nothing is inherited.
        /// </summary>
        public Dictionary<string, string> GetInheritedConfigForDisplay(string parentDataType, string variableName)
        {
            var inheritedConfig = GetInheritedConfig(parentDataType, variableName);
            if (!string.IsNullOrEmpty(inheritedConfig))
                return ParseConfig(inheritedConfig);

            return new Dictionary<string, string>();
        }

        public bool HasInheritedConfig(string parentDataType, string variableName)
        {
            return !string.IsNullOrEmpty(GetInheritedConfig(parentDataType, variableName));
        }

        public VariablesJson GetCachedData()
        {
            // Returns the held tree itself, so changes made by the caller affect what the getters
            // see until the next reload.
            return _loadedData;
        }

        public bool FileExists(string FullFileVariablesJson)
        {
            return File.Exists(FullFileVariablesJson);
        }

        public FileInfo GetFileInfo(string FullFileVariablesJson)
        {
            // Returns null instead of a FileInfo for a missing path, so callers must check before
            // reading properties.
            if (!FileExists(FullFileVariablesJson)) return null;
            return new FileInfo(FullFileVariablesJson);
        }
    }
}
