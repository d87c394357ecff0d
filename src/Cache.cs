using Hmi_Bridge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using static Hmi_Bridge.Generic;

namespace Hmi_Bridge
{
    /// <summary>
    /// Static register shared by the whole process; Variables is keyed by the full name and Alias
    /// by the derived short name, and both point to the same Generic instances. Neither dictionary
    /// is locked, so concurrent writers must coordinate.
    /// </summary>
    public static class Cache
    {

        /// <summary>
        /// Keys are compared with the default ordinal, case-sensitive comparer, so names differing
        /// only in case are separate entries.
        /// </summary>
        public static Dictionary<string, Generic> Variables { get; set; } = new Dictionary<string, Generic>();
        /// <summary>
        /// Filled only by Alias.TryMapAlias. A later variable whose alias collides replaces the
        /// earlier one here, and removing a variable from Variables leaves its alias entry in
        /// place.
        /// </summary>
        public static Dictionary<string, Generic> Alias { get; set; } = new Dictionary<string, Generic>();

        // ═══ EVENTI CENTRALIZZATI PER LEDGER DI SENSIBILITÀ ═══

        /// <summary>
        /// Evento sparato quando una variabile cambia (OPC UA o batch notify).
        /// Il ledger di sensibilità sottoscrive QUESTO evento per auto-mark tab.
        /// </summary>
        public static event Action<Generic> OnVariableChanged;

        /// <summary>
        /// Evento sparato quando una variabile richiede PageRead PLC.
        /// </summary>
        public static event Action<Generic> OnVariablePageReadChanged;

        /// <summary>
        /// Evento sparato quando una variabile richiede Read OPC UA immediato.
        /// </summary>
        public static event Action<Generic> OnVariableReadChanged;

        /// <summary>
        /// Evento sparato prima di una scrittura. (varName, nuovoValore)
        /// </summary>
        public static event Action<string, object> OnPreWrite;

        // ═══ TRIGGER INTERNI (chiamati da Generic.CallOnChanged e PreWriteValue) ═══

        internal static void TriggerVariableChanged(Generic variable)
        {
            // The general change event always fires first; the page-read and read events follow
            // only while the matching flag is still set, so a handler that clears a flag
            // suppresses the later event.
            OnVariableChanged?.Invoke(variable);
            // The flag stays set after this call; ClearForcePageRead resets it once the page-read
            // cycle ends.
            if (variable.ForcePageRead) OnVariablePageReadChanged?.Invoke(variable);
            if (variable.ForceRead) OnVariableReadChanged?.Invoke(variable);
        }

        /// <summary>
        /// Raised before the value is written, with the name and the value about to be written.
        /// </summary>
        internal static void TriggerPreWrite(string variableName, object value)
        {
            OnPreWrite?.Invoke(variableName, value);
        }

        /// <summary>
        /// Variabile che permette di utilizzare ReadOpcUa per leggere internamente le variabili OPC UA
        /// </summary>
        public static bool OpcUaSimulation = false;

        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public static bool SuppressNotifications = false;

        /// <summary>
        /// Intentionally empty; the static dictionaries are already built by their initializers.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Crea una variabile e la registra nella cache; gli alias li mappano i metodi Add*.
        /// </summary>
        private static Generic CreateVariable(string Name, Origin_ Origin)
        {
            // Creates and registers an entry without checking for duplicates; the Add* methods do
            // that check before calling here.
            Generic objVar = new Generic();

            objVar.Name = Name;
            objVar.Origin = Origin;

            // OPC UA entries start as Float and get a quoted NodeId; PLC entries keep the Generic
            // defaults until the caller sets a type.
            if (Origin == Origin_.OpcUa)
            {
                objVar.VarType = VarType_.Float;
                // Throws for a name with no dot, so an OPC UA variable cannot be registered under
                // a one-part name.
                objVar.NodeId = ConvertToOpcUaNodeId(Name);
            }

            // Stored before alias mapping, which the Add* methods do once the type is set, so the
            // alias entry refers to an entry already in Variables.
            Variables[objVar.Name] = objVar;

            return objVar;

        }


        // ═══ LEDGER SENSIBILITÀ: RESET ═══

        /// <summary>
        /// Resetta ForceRead=false per tutte le variabili dopo un ciclo ReadOpcUaVariable.
        /// </summary>
        public static void ClearAllForceRead()
        {
            // Only the flag changes; entries are not added or removed, so the enumeration stays
            // valid.
            foreach (var v in Variables.Values.Where(p => p.ForceRead))
            {
                v.ForceRead = false;
            }
            Console.WriteLine($"[Cache] Tutti i ForceRead resettati");
        }

        /// <summary>
        /// Resetta ForcePageRead=false per tutte le variabili dopo un ciclo di PageRead PLC.
        /// </summary>
        public static void ClearForcePageRead()
        {
            foreach (var v in Variables.Values.Where(p => p.ForcePageRead))
            {
                v.ForcePageRead = false;
            }
            Console.WriteLine($"[Cache] Tutti i ForcePageRead resettati");
        }

        /// <summary>
        /// Resetta la cache delle variabili OPC UA mantenendo quelle del PLC
        /// </summary>
        public static void ClearAllOpcUa()
        {
            // Names are collected first because removing from a Dictionary while enumerating it
            // would throw.
            var idsToRemove = Variables.Values
                .Where(v => v.Origin == Generic.Origin_.OpcUa)
                .Select(v => v.Name)
                .ToList();

            foreach (var id in idsToRemove)
            {
                // Removes only from Variables; aliases pointing to the removed entries remain in
                // Cache.Alias.
                Variables.Remove(id);
            }
        }

        /// <summary>
        /// Converte un nome variabile in formato NodeId OPC UA
        /// </summary>
        /// <param name="variableName">Nome della variabile (es. "DB." + NomeVariabile)</param>
        /// <returns>NodeId formattato come stringa (es. '"DB"."NomeVariabile"')</returns>
        /// <exception cref="ArgumentException">Se il nome variabile è vuoto</exception>
        public static string ConvertToOpcUaNodeId(string variableName)
        {
            // Example: "DB_Memory.Tag[0].Value" becomes "\"DB_Memory\".\"Tag\"[0].\"Value\"".
            if (string.IsNullOrEmpty(variableName))
                throw new ArgumentException("Il nome della variabile non può essere vuoto");

            // The split is on every dot, so a dot inside an index expression would also split.
            var parts = variableName.Split('.');
            if (parts.Length < 2)
                throw new ArgumentException("Il nome della variabile deve contenere almeno due parti separate da punto (es. 'DB.NomeVariabile')");

            // Processa ciascuna parte dell'espressione, gestendo correttamente indici array
            var formattedParts = new List<string>();
            foreach (var part in parts)
            {
                // Only the text before the first '[' is quoted; the index suffix is kept exactly
                // as written.
                if (part.Contains("[") && part.Contains("]"))
                {
                    // È un'espressione indicizzata (es. "ExecState_Product[0]")
                    // Gestiamo la parte a destra del punto: variable[index]
                    int bracketIndex = part.IndexOf('[');
                    string varName = part.Substring(0, bracketIndex);          // ExecState_Product
                    string indexPart = part.Substring(bracketIndex);           // [0]

                    // Quotiamo il nome della variabile e mantieni l'indice così com'è
                    formattedParts.Add("\"" + varName + "\"" + indexPart);
                }
                else
                {
                    // È una semplice parte del NodeId (es. "DB_Memory", "NomeVariabile")
                    formattedParts.Add("\"" + part + "\"");
                }
            }

            // Unisci le parti con '.'
            return string.Join(".", formattedParts);
        }

        /// <summary>
        /// Converte un NodeId OPC UA nel nome variabile originale
        /// </summary>
        /// <param name="nodeId">NodeId da elaborare (es. {"\"DB\".\"NomeVariabile\""})</param>
        /// <returns>Nome variabile estratto</returns>
        /// <exception cref="ArgumentException">Se il NodeId non è valido</exception>
        public static string ConvertFromOpcUaNodeId(string nodeId)
        {
            // Empty input returns an empty string instead of throwing, unlike
            // ConvertToOpcUaNodeId.
            if (string.IsNullOrEmpty(nodeId))
                return string.Empty;

            // Removes every quote of each part, so "\"Tag\"[0]" gives "Tag[0]".
            var parts = nodeId.Split('.').Select(p => p.Replace("\"", "")).ToArray();
            if (parts.Length < 2)
                throw new ArgumentException("Il NodeId deve contenere almeno due parti separate da punto (es. '\"DB\".\"NomeVariabile\"')");

            return string.Join(".", parts);
        }

        /// <summary>
        /// Ottiene la variabile corrispondente a un NodeId specifico
        /// </summary>
        /// <param name="nodeId">NodeId da cercare (es. '\"DB\".\"NomeVariabile\"')</param>
        /// <returns>Variabile trovata o null se non esiste</returns>
        public static Generic GetVariableByNodeId(string nodeId)
        {
            // Trova la variabile con NodeId esatto (confronto case-sensitive)
            return Variables.Values.FirstOrDefault(v => v.NodeId.SequenceEqual(nodeId));
        }

        /// <summary>
        /// Ottiene la variabile corrispondente a un nome specifico
        /// </summary>
        /// <param name="name">Nome della variabile</param>
        /// <returns>Variabile trovata o null se non esiste</returns>
        public static Generic GetVariableByName(string name)
        {

            // A null name makes TryGetValue throw.
            Variables.TryGetValue(name, out var variable);
            return variable;
        }

        /// <summary>
        /// Ottiene il valore di un alias secondo il tipo specificato
        /// </summary>
        public static T GetAlias<T>(string alias)
        {
            // A missing alias is logged and returns default(T), the same result as an alias whose
            // value reads as default.
            if (Alias.TryGetValue(alias, out var variable))
            {
                // Lettura del valore tramite ReadValue<T>() con valore predefinito
                return variable.ReadValue<T>(default(T));
            }
            else
            {
                Console.WriteLine($"[Cache] ⚠️ Alias non trovato: '{alias}'");
                return default(T);
            }
        }

        /// <summary>
        /// Unlike GetVariableByAlias, a missing alias yields a new, unregistered Generic instead of
        /// null, so callers cannot tell a miss by checking for null.
        /// </summary>
        public static Generic GetAlias(string alias)
        {
            if (Alias.TryGetValue(alias, out var variable))
            {
                return variable;
            }
            else
            {
                Console.WriteLine($"[Cache] ⚠️ Alias non trovato: '{alias}'");
                return new Generic(); //errore
            }
        }

        /// <summary>
        /// Ottiene una variabile tramite il suo alias
        /// </summary>
        public static Generic GetVariableByAlias(string alias)
        {
            if (Alias.TryGetValue(alias, out var variable))
            {
                return variable;
            }
            else
            {
                Console.WriteLine($"[Cache] ⚠️ Alias non trovato: '{alias}'");
                return null;
            }
        }

        /// <summary>
        /// Aggiorna il valore di una variabile esistente
        /// </summary>
        public static bool UpdateVariableValue(string name, string value)
        {
            var variable = Cache.GetVariableByName(name);
            if (variable == null)
            {
                return false;
            }

            // Returns true once the entry is found; any conversion or range result from
            // PreWriteValue is not reported back.
            variable.PreWriteValue(value, true);
            return true;

        }


        /// <summary>
        /// Aggiunge una variabile di tipo NUMERIC alla cache
        /// </summary>
        public static Generic AddNumeric(string Name, VarType_ varType, Origin_ Origin, double Min, double Max, string UM, Action<object> assignment = null, OnChangedHandler onChanged = null)
        {
            // Duplicate names throw; the check comes first, so nothing is registered or aliased on
            // failure.
            if (Cache.GetVariableByName(Name) != null)
                throw new ArgumentException($"La variabile {Name} esiste già.");

            var variable = CreateVariable(Name, Origin);

            variable.Min = Min;
            variable.Max = Max;
            variable.UM = UM;
            // Overrides the Float type that CreateVariable sets for OPC UA entries.
            variable.VarType = varType;

            variable.Assignment = assignment;
            if (onChanged != null) variable.OnChanged += onChanged;

            // Already stored by CreateVariable; this repeats the same assignment.
            Variables[variable.Name] = variable;
            Hmi_Bridge.Alias.TryMapAlias(variable);
            return variable;
        }

        /// <summary>
        /// Aggiunge una variabile di tipo BOOLEAN alla cache
        /// </summary>
        public static Generic AddBoolean(string Name, Origin_ Origin, Action<object> assignment = null, OnChangedHandler onChanged = null)
        {
            if (Cache.GetVariableByName(Name) != null)
                throw new ArgumentException($"La variabile {Name} esiste già.");

            var variable = CreateVariable(Name, Origin);
            variable.VarType = VarType_.Bool;

            variable.Assignment = assignment;
            if (onChanged != null) variable.OnChanged += onChanged;

            Variables[variable.Name] = variable;
            Hmi_Bridge.Alias.TryMapAlias(variable);
            return variable;
        }

        /// <summary>
        /// Aggiunge una variabile di tipo STRING alla cache
        /// </summary>
        public static Generic AddString(string Name, Origin_ Origin, string UM = "", Action<object> assignment = null, OnChangedHandler onChanged = null)
        {
            if (Cache.GetVariableByName(Name) != null)
                throw new ArgumentException($"La variabile {Name} esiste già.");

            var variable = CreateVariable(Name, Origin);
            variable.Max = 0; variable.Min = 0;
            variable.UM = UM;
            variable.VarType = VarType_.String;

            variable.Assignment = assignment;
            if (onChanged != null) variable.OnChanged += onChanged;

            Variables[variable.Name] = variable;
            Hmi_Bridge.Alias.TryMapAlias(variable);
            return variable;
        }

        // === SISTEMA DI TAG ===

        /// <summary>
        /// Ottiene tutte le variabili appartenenti a una pagina specifica per una data istanza
        /// </summary>
        public static List<Generic> GetVariablesByLabel(object instance, string label)
        {
            // Scans public instance properties by reflection; only properties declared exactly as
            // Generic or Generic[] are considered.
            if (instance == null || string.IsNullOrEmpty(label))
                return new List<Generic>();

            var variables = new List<Generic>();
            var instanceType = instance.GetType();

            // Metodo 1: Proprietà Generic standard
            var genericProperties = instanceType.GetProperties()
                .Where(p => p.PropertyType == typeof(Generic))
                .Select(p => p.GetValue(instance) as Generic)
                .Where(v => v != null && Cache.HasLabel(v.PageTags, label));

            variables.AddRange(genericProperties);

            // Metodo 2: Array di variabili (es. ExecState_Product[1..4])
            var arrayProperties = instanceType.GetProperties()
                .Where(p => p.PropertyType == typeof(Generic[]))
                .Select(p => p.GetValue(instance) as Generic[])
                .Where(arr => arr != null);

            foreach (var arr in arrayProperties)
            {
                var matchesInArray = arr.Where(v => v != null && Cache.HasLabel(v.PageTags, label));
                variables.AddRange(matchesInArray);
            }

            // Entries of one array collapse to the first matching element, in property declaration
            // order.
            return FilterArrayDuplicates(variables);
        }

        public static List<Generic> GetVariablesByLabel(string label, params object[] instances)
        {
            var variables = new List<Generic>();
            foreach (var instance in instances.Where(i => i != null))
            {
                variables.AddRange(GetVariablesByLabel(instance, label));
            }
            // Deduplicates again across instances, so the same array spread over two instances
            // gives one entry.
            return FilterArrayDuplicates(variables);
        }

        /// <summary>
        /// Tags are separated by ';', trimmed and compared case-insensitively; "Main; Alarm"
        /// matches "alarm".
        /// </summary>
        public static bool HasLabel(string labels, string targetLabel)
        {
            if (string.IsNullOrEmpty(labels) || string.IsNullOrEmpty(targetLabel)) return false;
            return labels.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(tag => tag.Trim().Equals(targetLabel, StringComparison.OrdinalIgnoreCase));
        }

        public static string[] GetLabelsArray(string labels)
        {
            if (string.IsNullOrEmpty(labels)) return new string[0];
            return labels.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(tag => tag.Trim())
                         .Where(tag => !string.IsNullOrEmpty(tag))
                         .ToArray();
        }

        /// <summary>
        /// Appends without trimming, so a label with spaces is stored as given but matched by its
        /// trimmed form.
        /// </summary>
        public static void AddLabel(Generic variable, string newLabel)
        {
            if (variable == null || string.IsNullOrEmpty(newLabel)) return;
            if (!HasLabel(variable.PageTags, newLabel))
            {
                if (string.IsNullOrEmpty(variable.PageTags))
                {
                    variable.PageTags = newLabel;
                }
                else
                {
                    variable.PageTags = variable.PageTags + ";" + newLabel;
                }
            }
        }

        /// <summary>
        /// Also normalizes what remains: whitespace around each tag is trimmed and empty segments
        /// are dropped.
        /// </summary>
        public static void RemoveLabel(Generic variable, string labelToRemove)
        {
            if (variable == null || string.IsNullOrEmpty(labelToRemove) || string.IsNullOrEmpty(variable.PageTags)) return;

            var labels = GetLabelsArray(variable.PageTags).Where(tag => !tag.Equals(labelToRemove, StringComparison.OrdinalIgnoreCase));
            variable.PageTags = string.Join(";", labels);
        }

        public static List<Generic> FindVariablesByLabel(string targetLabel)
        {
            if (string.IsNullOrEmpty(targetLabel)) return new List<Generic>();

            return Variables.Values
                .Where(v => v != null && HasLabel(v.PageTags, targetLabel))
                .ToList();
        }

        /// <summary>
        /// Filtra le variabili duplicate che fanno parte dello stesso array.
        /// Se un array è presente (es. ExecState_Product[1..4]), ritorna solo la prima variabile dell'array.
        /// Questo evita che il data binding punti a array invece che a indici specifici.
        /// </summary>
        /// <param name="variables">Lista di variabili da filtrare</param>
        /// <returns>Lista filtrata senza array duplicati</returns>
        private static List<Generic> FilterArrayDuplicates(List<Generic> variables)
        {
            // Keeps the input order; an array is represented by its first element in the list, not
            // by its lowest index.
            var result = new List<Generic>();
            var processedArrays = new HashSet<string>();  // Traccia gli array già processati

            foreach (var variable in variables)
            {
                // Arrays are grouped by the name before the last '['; scalars are never
                // deduplicated, even when repeated.
                if (variable.IsArrayVariable())
                {
                    // Estrae il nome base dell'array (ExecState_Product)
                    string arrayBaseName = GetArrayBaseName(variable.Name);

                    // Se questo array non è ancora stato processato, aggiungi solo la prima variabile
                    if (!processedArrays.Contains(arrayBaseName))
                    {
                        processedArrays.Add(arrayBaseName);
                        result.Add(variable);
                    }
                    // Altrimenti scarta le variabili successive dello stesso array
                }
                else
                {
                    // Scalari: aggiungi sempre
                    result.Add(variable);
                }
            }

            return result;
        }

        /// <summary>
        /// Estrae il nome base di un array da una variabile indizzata.
        /// Es: ExecState_Product [1..4] => ExecState_Product
        /// Es: Station_Data [0] => Station_Data
        /// Es: SensorValue => SensorValue (scalari rimangono invariati)
        /// </summary>
        private static string GetArrayBaseName(string arrayName)
        {
            if (string.IsNullOrEmpty(arrayName)) return "";

            // Cerca l'ultimo '[' per identificare l'array
            int bracketIndex = arrayName.LastIndexOf('[');
            // A '[' at position 0 leaves the name unchanged, the same as a name with no bracket.
            if (bracketIndex <= 0) return arrayName;  // Non è un array, ritorna il nome invariato

            // Estrai tutto prima di '['
            return arrayName.Substring(0, bracketIndex);
        }

        /// <summary>
        /// ValueNull is returned when the name is missing, has no value or cannot be read as T.
        /// </summary>
        public static T GetValue<T>(string Name, T ValueNull)
        {
            if (!Variables.ContainsKey(Name))
            {
                return ValueNull;
            }


            return Variables[Name].ReadValue<T>(ValueNull);

        }

    }
}
