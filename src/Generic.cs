/*
 * Generic holds one process variable: its configuration (type, range, unit, labels, storage
 * settings), its current value in ValueRaw and its timestamps. Writes go through PreWriteValue or
 * WriteValue, and when a write is accepted CallOnChanged notifies OnChanged subscribers, invokes
 * the Assignment callback, passes the variable to Cache.TriggerVariableChanged and then runs
 * EvaluateStorage, which decides from StorageMode whether to raise the static OnStorage event.
 * Reads convert ValueRaw on demand through the ReadValue overloads and the implicit operators,
 * which return a default instead of throwing. The storage throttling state lives in two private
 * fields of each instance.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Hmi_Bridge
{
    /// <summary>
    /// Clone relies on Newtonsoft serializing the public fields and properties; Assignment is
    /// excluded by JsonIgnore, and the private storage trackers and event subscribers are not
    /// carried into a copy.
    /// </summary>
    [TypeConverter(typeof(GenericTypeConverter))]
    [JsonObject]
    public class Generic
    {
        public enum Alarm_ : int { No, AlarmOn, AlarmOff };
        public enum Origin_ : int { Hmi, OpcUa, Database };
        public enum State_ : int { Ok = 0, OPCUA_ReadFault = 2, OPCUA_WriteFault = 4 };
        public enum Storage_ : int { Changed = 0, Time = 1 };
        public enum TypeStorage_ : int { Gradino = 0 };
        public enum VarType_ : int { Null = 0, Bool = 1, Byte = 2, Int16 = 3, UInt16 = 4, Int32 = 5, UInt32 = 6, Float = 7, String = 8 }; // VarType Opc Ua
        public enum VarUse_ : int { Value = 0, String = 1, Selector = 2, Message = 3 };
        public Origin_ Origin = Origin_.Database;
        public VarType_ VarType = VarType_.Float;
        public VarUse_ VarUse = VarUse_.Value;
        public string Name = "";
        public string AliasName = "";
        public int Index = -1;  // Default value -1
        public string ImageRef = "";
        public string Path = "";
        public int MaxLength = 50;
        public string PlaceHolder = "";
        public string UM = "";

        public Storage_ Storage;
        public TypeStorage_ TypeStorage;
        public State_ State;
        public double Min;
        public double Max;
        public int Decimal;
        public bool Mask = false;
        /// <summary>
        /// Holds whatever object the writer supplied, so the same variable may hold a bool, a
        /// number or text; comparisons elsewhere use Equals or ToString.
        /// </summary>
        public object ValueRaw;
        public bool NewValue;
        /// <summary>
        /// new DateTime(0) equals DateTime.MinValue and marks a timestamp that has never been set.
        /// </summary>
        public DateTime ReadTimeStamp = new DateTime(0);
        public DateTime WriteTimeStamp = new DateTime(0);
        public DateTime ChangedTimeStamp = new DateTime(0);
        public object Tag;
        public object PreWrite;
        public string PageTags = "";
        public string IllegalChars = "";
        public string NodeId = "";
        public int StorageTimeSec = 1;
        public string ConfigStylePreset = "";

        public bool ForcePageRead = false;
        public bool ForceRead = false;
        public bool Monitoring = false;
        public bool Writable = false;
        public bool Locked = false;

        public Alarm_ Alarm = Alarm_.No;

        public object IfNullValue = null;

        public bool ChartEnabled = false;
        public bool TableEnabled = false;

        /// <summary>
        /// EvaluateStorage matches these strings exactly and case-sensitively; any other text
        /// stores nothing.
        /// </summary>
        public string StorageMode = "false"; // false, Changed, Changed+Time, Changed+MinThreshold
        public int StorageDays = 30;
        public int StorageTimeDelay = 5; // Seconds
        public double StorageMinThreshold = 0.1; // Absolute value

        // Internal tracking for storage
        private object _lastStoredValue = null;
        /// <summary>
        /// Starting at MinValue lets the first "Changed+Time" check pass the time condition at
        /// once.
        /// </summary>
        private DateTime _lastStorageCheck = DateTime.MinValue;

        public string UserTagsHide = "";
        public string UserTagsReadOnly = "";

        public delegate void OnStorageHandler(Generic Variable);

        public event OnChangedHandler OnChanged;
        public delegate void OnChangedHandler(Generic Variable);

        /// <summary>
        /// Static, so one subscriber receives storage requests from every Generic instance, with
        /// the variable passed as the argument.
        /// </summary>
        public static event OnStorageHandler OnStorage;

        /// <summary>
        /// Invoked with the new ValueRaw after each notified change, after OnChanged and before
        /// Cache is told.
        /// </summary>
        [JsonIgnore]
        public Action<object> Assignment;

        // Constructor necessario per la deserializzazione
        public Generic()
        {
        }

        /// <summary>
        /// Other settings keep their defaults; Storage, for example, starts as Changed because that
        /// member is 0.
        /// </summary>
        public Generic(string name, double min, double max)
        {
            this.Name = name;
            this.Min = min;
            this.Max = max;
        }

        public string DisplayName
        {
            get
            {
                // AliasName wins when set, so Name "Tank.Level" with alias "Level" shows "Level".
                return string.IsNullOrEmpty(AliasName) ? Name : AliasName;
            }
        }

        public string PresetName
        {
            get { return ConfigStylePreset; }
            set { ConfigStylePreset = value; }
        }

        public string Unit
        {
            get { return UM; }
            set { UM = value; }
        }

        /// <summary>
        /// Returns this so calls can be chained; it sets Storage and StorageTimeSec, which are
        /// separate from the StorageMode string that EvaluateStorage reads.
        /// </summary>
        public Generic SetStorage(Storage_ TypeStorage, int StorageTimeSec)
        {
            this.Storage = TypeStorage;
            this.StorageTimeSec = StorageTimeSec;
            return this;
        }

        public void CallOnChanged()
        {
            // While notifications are suppressed, no event, callback, Cache trigger or storage
            // check runs, even though the caller has already changed ValueRaw.
            if (Cache.SuppressNotifications) return;

            OnChanged?.Invoke(this);
            Assignment?.Invoke(ValueRaw);
            Cache.TriggerVariableChanged(this);

            EvaluateStorage();
        }

        private void EvaluateStorage()
        {
            // Both "false" and an empty mode disable storage entirely.
            if (StorageMode == "false" || string.IsNullOrEmpty(StorageMode))
                return;

            bool shouldStore = false;

            switch (StorageMode)
            {
                case "Changed":
                    // Salva immediatamente
                    shouldStore = true;
                    break;

                // Example with StorageTimeDelay 5: after a store at 10:00:00, a change at 10:00:03
                // is skipped and not retried later, while a different value written at 10:00:06 is
                // stored.
                case "Changed+Time":
                    // Salva solo se è trascorso il tempo minimo e il valore è cambiato
                    var timeSinceLastStore = DateTime.Now - _lastStorageCheck;
                    if (timeSinceLastStore.TotalSeconds >= StorageTimeDelay &&
                        (_lastStoredValue == null ||
                        !ValueEquals(_lastStoredValue, ValueRaw)))
                    {
                        shouldStore = true;
                        _lastStorageCheck = DateTime.Now;
                    }
                    break;

                case "Changed+MinThreshold":
                    // Logica threshold
                    if (_lastStoredValue == null || ValueRaw == null)
                    {
                        // The first value since construction, and any change to or from null, is
                        // stored without a threshold check.
                        shouldStore = true;
                    }
                    else
                    {
                        // Values that parse as doubles use the threshold; text such as "True"
                        // falls to the string comparison below.
                        double currentVal, lastVal;

                        // Tenta conversione numerica
                        if (TryGetNumericValue(ValueRaw, out currentVal) &&
                            TryGetNumericValue(_lastStoredValue, out lastVal))
                        {
                            // Absolute difference, e.g. 10.00 to 10.05 with threshold 0.1 is not
                            // stored, 10.00 to 10.10 is; 1e-9 absorbs the floating-point error.
                            if (Math.Abs(currentVal - lastVal) + 1e-9 >= StorageMinThreshold)
                            {
                                shouldStore = true;
                            }
                        }
                        else if (!ValueEquals(_lastStoredValue, ValueRaw))
                        {
                            // Non numerico: salva se diverso
                            shouldStore = true;
                        }
                    }
                    break;
            }

            // Both trackers are reset on every store, so the threshold and delay are measured from
            // the last stored value, not the last written one.
            if (shouldStore)
            {
                _lastStoredValue = ValueRaw;
                _lastStorageCheck = DateTime.Now;
                OnStorage?.Invoke(this);
            }
        }
        /// <summary>
        /// Compares by ToString, so int 5 and the string "5" count as equal.
        /// </summary>
        private bool ValueEquals(object val1, object val2)
        {
            if (val1 == null && val2 == null) return true;
            if (val1 == null || val2 == null) return false;
            return val1.ToString() == val2.ToString();
        }

        /// <summary>
        /// Parses ToString text with the current culture; false for null or non-numeric text.
        /// </summary>
        private bool TryGetNumericValue(object value, out double result)
        {
            result = 0;
            if (value == null) return false;
            return double.TryParse(value.ToString(), out result);
        }


        /// <summary>
        /// The JSON round trip can change the runtime type of ValueRaw, because Newtonsoft reads an
        /// integer into an object field as Int64.
        /// </summary>
        public object Clone()
        {
            return this.CloneJson();
        }

        #region Read/Write
        /// <summary>
        /// The type of the default argument picks the overload; this one returns the text of
        /// ValueRaw.
        /// </summary>
        public string ReadValue(string ValueNull = "")
        {
            if (this.ValueRaw == null) return ValueNull;
            return this.ValueRaw.ToString();
        }
        /// <summary>
        /// The numeric check runs on text first, so a bool ValueRaw ("True") returns ValueNull
        /// instead of 1.
        /// </summary>
        public double ReadValue(double ValueNull = 0)
        {
            if (this.ValueRaw == null) return ValueNull;
            if (!StringEx.isNumeric(this.ValueRaw.ToString())) return ValueNull;
            return Convert.ToDouble(this.ValueRaw);
        }

        /// <summary>
        /// Equality is checked by text. An OPC UA variable outside simulation only records PreWrite
        /// and, when asked, calls Cache.TriggerPreWrite, leaving ValueRaw unchanged. An HMI
        /// variable, or any variable in simulation, is written directly through WriteValue. A
        /// Database variable outside simulation is not touched.
        /// </summary>
        public void PreWriteValue(object Value, bool ExeNowPreWrite = true)
        {
            // BAIL OUT EARLY if value hasn't effectively changed
            if (this.ValueRaw != null && Value?.ToString() == this.ValueRaw.ToString()) return;

            if (this.Origin == Origin_.OpcUa && !Cache.OpcUaSimulation)
            {
                this.PreWrite = Value;

                if (ExeNowPreWrite)
                    Cache.TriggerPreWrite(this.Name, Value);
            }

            if (this.Origin == Origin_.Hmi || Cache.OpcUaSimulation)
            {
                // Forwarding PreWrite to WriteValue (Direct) should use its own guard
                this.WriteValue(Value);
            }
        }

        /// <summary>
        /// object.Equals compares boxed values by type as well, so a long 5 replacing an int 5
        /// still counts as a change; only OpcUa and Hmi origins are updated, so a Database variable
        /// keeps its value.
        /// </summary>
        public void WriteValue(object Value)
        {
            // BAIL OUT EARLY if value is identical
            if (Equals(Value, this.ValueRaw)) return;

            if (this.Origin == Origin_.OpcUa)
            {
                this.ValueRaw = Value;
                this.WriteTimeStamp = DateTime.UtcNow;
                this.CallOnChanged();
            }

            if (this.Origin == Origin_.Hmi)
            {
                this.ValueRaw = Value;
                this.WriteTimeStamp = DateTime.UtcNow;
                this.CallOnChanged();
            }
        }

        /// <summary>
        /// Returns the raw object itself without conversion.
        /// </summary>
        public object ReadValue(object defaultValue)
        {
            return ValueRaw ?? defaultValue;
        }


        /// <summary>
        /// Any conversion failure returns defaultValue: "abc" read as int gives the default, "1"
        /// read as bool gives true, and a Nullable&lt;T&gt; target converts to its underlying type
        /// first.
        /// </summary>
        public T ReadValue<T>(T defaultValue = default)
        {
            try
            {
                if (ValueRaw == null)
                    return defaultValue;

                Type targetType = typeof(T);

                // Gestione tipi nullable (es. Nullable<int>)
                if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    targetType = Nullable.GetUnderlyingType(targetType);
                }

                // Caso speciale Bool: Gestisce "1"/"0", "True"/"False"
                if (targetType == typeof(bool))
                {
                    // A numeric 1 or 1.0 also reads as true here, because both print as "1".
                    if (ValueRaw is bool b)
                        return (T)(object)b;

                    if (ValueRaw.ToString().ToLower() == "true" || ValueRaw.ToString() == "1")
                        return (T)(object)true;

                    if (ValueRaw.ToString().ToLower() == "false" || ValueRaw.ToString() == "0")
                        return (T)(object)false;
                }

                // Fallback Generico: Usa Convert
                return (T)Convert.ChangeType(ValueRaw, targetType);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Integer and float types share one symbol; a Null type gives "N/A", and an unset value
        /// gives the question mark whatever the type.
        /// </summary>
        public string GetVariableEmoji()
        {
            if (ValueRaw == null) return "❓";

            if (VarType == VarType_.Bool) return "🔘";
            if (VarType == VarType_.Int16 ||
                VarType == VarType_.UInt16 ||
                VarType == VarType_.Int32 ||
                VarType == VarType_.UInt32 ||
                VarType == VarType_.Byte) return "🔢";
            if (VarType == VarType_.Float) return "🔢";
            if (VarType == VarType_.String) return "📝";

            return "N/A";
        }

        /// <summary>
        /// A null Generic converts to false, 0, 0.0, "" or 0f instead of throwing.
        /// </summary>
        public static implicit operator bool(Generic generic)
        {
            return generic?.ReadValue<bool>() ?? false;
        }

        public static implicit operator int(Generic generic)
        {
            return generic?.ReadValue<int>() ?? 0;
        }

        public static implicit operator double(Generic generic)
        {
            return generic?.ReadValue<double>() ?? 0.0;
        }

        public static implicit operator string(Generic generic)
        {
            return generic?.ReadValue<string>() ?? "";
        }

        public static implicit operator float(Generic generic)
        {
            return generic?.ReadValue<float>() ?? 0f;
        }


        /// <summary>
        /// Floats always print one decimal in the current culture, so 12.36 with UM "bar" gives
        /// "12.4 bar"; an empty string value gives "N/A".
        /// </summary>
        public string ToStringFormat()
        {

            if (ValueRaw == null) return "null";

            if (VarType == VarType_.Bool)
            {
                return ReadValue<bool>() ? "ON" : "OFF";
            }

            if (VarType == VarType_.Int16 ||
                VarType == VarType_.UInt16 ||
                VarType == VarType_.Int32 ||
                VarType == VarType_.UInt32 ||
                VarType == VarType_.Byte)
            {
                return !String.IsNullOrEmpty(UM) ? $"{ValueRaw} {UM}" : $"{ValueRaw}";
            }

            if (VarType == VarType_.Float)
            {
                return !String.IsNullOrEmpty(UM) ? $"{ReadValue<double>():F1} {UM}" : $"{ReadValue<double>():F1}";
            }

            if (VarType == VarType_.String)
            {
                return !String.IsNullOrEmpty(ValueRaw.ToString()) ? ValueRaw.ToString() : "N/A";
            }

            return "N/A";
        }


        /// <summary>
        /// Only bool variables get a class. PageTags is checked by substring, "AlarmOff" before
        /// "AlarmOn", so with "AlarmOff" a false value maps to "state-alarm". Other types and
        /// failures give "".
        /// </summary>
        public string GetStateClass()
        {
            try
            {
                if (VarType == VarType_.Bool)
                {
                    bool boolValue = this.ReadValue<bool>();

                    if (!String.IsNullOrEmpty(PageTags) && PageTags.Contains("AlarmOff"))
                        return boolValue ? "state-off" : "state-alarm";

                    if (!String.IsNullOrEmpty(PageTags) && PageTags.Contains("AlarmOn"))
                        return boolValue ? "state-alarm" : "state-off";

                    return boolValue ? "state-on" : "state-off";
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Errore stato {NodeId}: {ex.Message}");
            }

            return "";
        }

        /// <summary>
        /// Any true bool is an alarm unless PageTags contains "AlarmOff", which inverts the test;
        /// non-bool variables never alarm.
        /// </summary>
        public bool IsAlarmActive()
        {
            try
            {
                if (VarType != VarType_.Bool)
                    return false;

                bool boolValue = this.ReadValue<bool>();

                if (!String.IsNullOrEmpty(PageTags) && PageTags.Contains("AlarmOff"))
                    return !boolValue;

                return boolValue;

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Errore allarme {NodeId}: {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// True when Name ends with ']', as in "Tank.Level[3]".
        /// </summary>
        public bool IsArrayVariable()
        {
            int len = this.Name.Length;
            return len > 0 && this.Name[len - 1] == ']';
        }

        /// <summary>
        /// "Plant.Tank.Level[3]" gives "Level"; Split always yields at least one element, so the
        /// fallback to Name is never needed, and a '[' at index 0 keeps the whole segment.
        /// </summary>
        public string GetNameWithoutArray()
        {
            // 1. Prendi solo l'ultima parte dopo il punto
            string name = this.Name.Split('.').LastOrDefault() ?? this.Name;

            // 2. Se contiene indice di array '[', taglia tutto da lì
            if (name.Contains('['))
            {
                int start = name.IndexOf('[');

                // Evita errori se [ è all'inizio
                if (start <= 0)
                    return name;

                return name.Substring(0, start);
            }


            return name;
        }


        public bool IsVariableWritable => this.Writable;

        #endregion



        #region Labels Utility


        /// <summary>
        /// Label queries pass only the PageTags text to Cache, while AddLabel and RemoveLabel pass
        /// the variable itself.
        /// </summary>
        public bool HasLabel(string targetLabel)
        {
            return Cache.HasLabel(this.PageTags, targetLabel);
        }

        public string[] GetLabelsArray()
        {
            return Cache.GetLabelsArray(this.PageTags);
        }

        public void AddLabel(string newLabel)
        {
            Cache.AddLabel(this, newLabel);
        }

        public void RemoveLabel(string labelToRemove)
        {
            Cache.RemoveLabel(this, labelToRemove);
        }

        /// <summary>
        /// Returns a lookup key rather than translated text: CustomReference when given, otherwise
        /// Name.
        /// </summary>
        public string GetTranslate(string CustomReference = "")
        {


            string Ref = this.Name;

            if (!string.IsNullOrEmpty(CustomReference))
            {
                Ref = CustomReference;
            }

            return Ref;
        }

        /// <summary>
        /// Maps a bool to the lower-case key "true" or "false".
        /// </summary>
        public string GetTranslate(bool value)
        {
            if (value == false) {
                return "false";
            }

            return "true";
        }




        #endregion




    }
}
