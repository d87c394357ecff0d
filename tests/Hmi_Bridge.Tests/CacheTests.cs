/*
 * Tests the process-wide Cache and its Generic variables: registration and lookup by name, node id
 * and alias, typed reads, staged OPC UA writes, change events, storage modes, display helpers,
 * labels, node id conversion, clearing, alias export and cloning. Variables stay registered
 * between tests and a repeated name throws. So each test uses names tagged with its own code (C3,
 * C4 and so on). Tests that attach static handlers or set global flags undo them in finally
 * blocks, so later tests see a clean Cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;
using static Hmi_Bridge.Generic;

// Cache and Alias are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hmi_Bridge.Tests
{
    public class CacheTests
    {
        [Fact]
        public void AddVariables_RegisterAndLookUp()
        {
            // The arguments are the type, the origin, a 0 to 100 range and the unit "rpm". The
            // dotted name yields the quoted node id and the "C3.Speed" alias checked below.
            var speed = Cache.AddNumeric("DB_C3.Speed", VarType_.Int16, Origin_.OpcUa, 0, 100, "rpm");
            Cache.AddBoolean("C3_Run", Origin_.Hmi);

            // Duplicate names are rejected with ArgumentException, so no two tests in this class
            // may register the same name.
            Assert.Throws<ArgumentException>(() => Cache.AddBoolean("C3_Run", Origin_.Hmi));
            Assert.Equal("\"DB_C3\".\"Speed\"", speed.NodeId);
            Assert.Same(speed, Cache.GetVariableByName("DB_C3.Speed"));
            Assert.Same(speed, Cache.GetVariableByNodeId("\"DB_C3\".\"Speed\""));
            Assert.Same(speed, Cache.GetVariableByAlias("C3.Speed"));
            // Values are written as text; GetAlias<int> and GetValue<int> both convert "42" to 42.
            speed.WriteValue("42");
            Assert.Equal(42, Cache.GetAlias<int>("C3.Speed"));
            Assert.Equal(42, Cache.GetValue<int>("DB_C3.Speed", -1));
            // For an unknown name, GetValue returns the default the caller passes instead of
            // throwing.
            Assert.Equal(-1, Cache.GetValue<int>("C3_Missing", -1));
        }

        [Fact]
        public void ReadValue_GivesValueNullForVariableWithoutValue()
        {
            var text = Cache.AddString("C3_Empty", Origin_.Hmi);

            // Nothing has been written yet, so both the instance read and the cache read return
            // the supplied fallback.
            Assert.Equal("n/d", text.ReadValue("n/d"));
            Assert.Equal("n/d", Cache.GetValue("C3_Empty", "n/d"));
        }

        [Fact]
        public void UpdateVariableValue_StagesOpcUaWriteUntilSimulation()
        {
            var setpoint = Cache.AddNumeric("DB_C4.Set", VarType_.Float, Origin_.OpcUa, 0, 100, "");
            var staged = new List<(string, object)>();
            Action<string, object> onPreWrite = (name, value) => staged.Add((name, value));
            Cache.OnPreWrite += onPreWrite;
            try
            {
                // With simulation off, a write to an OpcUa-origin variable is only staged. It
                // raises OnPreWrite with the name and the raw text, fills PreWrite and leaves
                // ValueRaw null.
                Assert.True(Cache.UpdateVariableValue("DB_C4.Set", "5"));
                Assert.Equal(("DB_C4.Set", (object)"5"), staged.Single());
                Assert.Equal("5", setpoint.PreWrite);
                Assert.Null(setpoint.ValueRaw);

                // With OpcUaSimulation on, the same call puts the text straight into ValueRaw.
                Cache.OpcUaSimulation = true;
                Cache.UpdateVariableValue("DB_C4.Set", "6");
                Assert.Equal("6", setpoint.ValueRaw);
            }
            finally
            {
                // Cache is static, so the handler and the simulation flag must be restored or
                // later tests would inherit them.
                Cache.OnPreWrite -= onPreWrite;
                Cache.OpcUaSimulation = false;
            }
            // An unknown name makes UpdateVariableValue return false.
            Assert.False(Cache.UpdateVariableValue("C4_Missing", "1"));
        }

        [Fact]
        public void WriteValue_RaisesEventsUnlessSuppressed()
        {
            var seen = new List<string>();
            // The per-variable onChanged callback is expected to fire before the cache-wide
            // OnVariableChanged, as the asserted order shows.
            var lamp = Cache.AddBoolean("C4_Lamp", Origin_.Hmi, onChanged: v => seen.Add("changed"));
            Action<Generic> changed = v => { if (v == lamp) seen.Add("cache"); };
            Action<Generic> pageRead = v => { if (v == lamp) seen.Add("page"); };
            Action<Generic> read = v => { if (v == lamp) seen.Add("read"); };
            Cache.OnVariableChanged += changed;
            Cache.OnVariablePageReadChanged += pageRead;
            Cache.OnVariableReadChanged += read;
            try
            {
                // With no force flags set, only the two change notifications arrive.
                lamp.WriteValue("1");
                Assert.Equal(new[] { "changed", "cache" }, seen);

                seen.Clear();
                // ForcePageRead and ForceRead each add an event, raised after the change events in
                // the order page, then read.
                lamp.ForcePageRead = true;
                lamp.ForceRead = true;
                lamp.WriteValue("0");
                Assert.Equal(new[] { "changed", "cache", "page", "read" }, seen);

                seen.Clear();
                // SuppressNotifications silences all four notifications, yet the value is still
                // stored.
                Cache.SuppressNotifications = true;
                lamp.WriteValue("1");
                Assert.Empty(seen);
                Assert.Equal("1", lamp.ValueRaw);
            }
            finally
            {
                Cache.SuppressNotifications = false;
                Cache.OnVariableChanged -= changed;
                Cache.OnVariablePageReadChanged -= pageRead;
                Cache.OnVariableReadChanged -= read;
            }
        }

        [Fact]
        public void Assignment_ReceivesEachWrittenValue()
        {
            var received = new List<object>();
            // The last argument is the Assignment callback; received.Add captures every value it
            // is handed.
            Cache.AddNumeric("C4_Gain", VarType_.Float, Origin_.Hmi, 0, 10, "", received.Add);

            Cache.UpdateVariableValue("C4_Gain", "2");
            Cache.UpdateVariableValue("C4_Gain", "3");

            // The callback receives the raw strings exactly as passed to UpdateVariableValue.
            Assert.Equal(new object[] { "2", "3" }, received);
        }

        [Fact]
        public void ReadValue_ConvertsTextAndImplicitly()
        {
            var flag = Cache.AddString("C4_Text", Origin_.Hmi);
            // A string variable holding "1" reads as true.
            flag.WriteValue("1");
            Assert.True(flag.ReadValue<bool>());
            flag.WriteValue("true");
            Assert.True(flag);
            // "12" converts implicitly to int, double and string. Read as a bool, it is false.
            flag.WriteValue("12");
            int i = flag;
            double d = flag;
            string s = flag;
            Assert.Equal((12, 12.0, "12"), (i, d, s));
            Assert.False(flag.ReadValue<bool>());
            // The TypeDescriptor converter for Generic converts the held value to int or string.
            var converter = TypeDescriptor.GetConverter(flag);
            Assert.Equal(12, converter.ConvertTo(flag, typeof(int)));
            Assert.Equal("12", converter.ConvertTo(flag, typeof(string)));
            flag.WriteValue("abc");
            // "abc" cannot become an int, so the fallback 7 comes back.
            Assert.Equal(7, flag.ReadValue<int>(7));
            Assert.Equal("on", converter.ConvertTo(converter.ConvertFrom("on"), typeof(string)));
            // After PreWriteValue(null) on this Hmi variable, the test expects ValueRaw to be
            // null.
            flag.PreWriteValue(null);
            Assert.Null(flag.ValueRaw);
        }

        [Theory]
        [InlineData("Changed", 2, 1.0, 2.0, 2.0)]
        [InlineData("Changed+Time", 1, 1.0, 2.0)]
        [InlineData("Changed+MinThreshold", 2, 10.0, 10.05, 10.2)]
        [InlineData("false", 0, 1.0, 2.0)]
        public void StorageMode_DecidesWhichChangesAreStored(string mode, int expected, params double[] values)
        {
            // Each theory case adds "C5_" plus the mode, so the cases do not collide in the shared
            // cache.
            var level = Cache.AddNumeric("C5_" + mode, VarType_.Float, Origin_.Hmi, 0, 100, "");
            level.StorageMode = mode;
            int stored = 0;
            // The handler counts only this variable, because OnStorage is a static event that
            // other variables could raise.
            OnStorageHandler onStorage = v => { if (v == level) stored++; };
            Generic.OnStorage += onStorage;
            try
            {
                // Traced cases: "Changed" with 1, 2, 2 stores twice, since the repeated 2 is not a
                // change. "Changed+Time" with two quick writes stores once. "Changed+MinThreshold"
                // with 10, 10.05, 10.2 stores twice. "false" stores nothing.
                foreach (var value in values) level.WriteValue(value);
            }
            finally
            {
                Generic.OnStorage -= onStorage;
            }
            Assert.Equal(expected, stored);
        }

        [Fact]
        public void Display_StateAlarmAndEmoji()
        {
            var fault = Cache.AddBoolean("DB_C6.Fault", Origin_.Hmi);
            // The DisplayName drops the "DB_" prefix; before any value arrives, the emoji is "❓".
            Assert.Equal("C6.Fault", fault.DisplayName);
            Assert.Equal("❓", fault.GetVariableEmoji());

            Cache.UpdateVariableValue("DB_C6.Fault", "true");
            Assert.Equal(("state-on", true, "🔘"), (fault.GetStateClass(), fault.IsAlarmActive(), fault.GetVariableEmoji()));
            // The "AlarmOn" tag turns a true value into the alarm state.
            fault.PageTags = "AlarmOn";
            Assert.Equal(("state-alarm", true), (fault.GetStateClass(), fault.IsAlarmActive()));
            // "AlarmOff" makes the same true value show "state-off" with no active alarm.
            fault.PageTags = "AlarmOff";
            Assert.Equal(("state-off", false), (fault.GetStateClass(), fault.IsAlarmActive()));
        }

        [Fact]
        public void ToStringFormat_ReadsTextValues()
        {
            var run = Cache.AddBoolean("C6_Run", Origin_.Hmi);
            var speed = Cache.AddNumeric("C6_Speed", VarType_.Float, Origin_.Hmi, 0, 100, "rpm");

            Cache.UpdateVariableValue("C6_Run", "true");
            Cache.UpdateVariableValue("C6_Speed", "3.14159");

            // A true Boolean formats as "ON". The float 3.14159 with unit rpm formats to one
            // decimal as "3.1 rpm".
            Assert.Equal("ON", run.ToStringFormat());
            Assert.Equal("3.1 rpm", speed.ToStringFormat());
        }

        /// <summary>
        /// A page-like object whose Generic properties GetVariablesByLabel inspects by reflection
        /// over a single value and an array.
        /// </summary>
        private class Page
        {
            public Generic Title { get; set; }
            public Generic[] Slots { get; set; }
        }

        [Fact]
        public void Labels_AddRemoveAndFind()
        {
            var title = Cache.AddBoolean("C7_Title", Origin_.Hmi);
            Cache.AddLabel(title, "C7Main");
            title.AddLabel("C7Tag");
            // Labels are compared without case, so "c7main" is not added a second time; PageTags
            // joins labels with ';'.
            title.AddLabel("c7main");
            Assert.Equal("C7Main;C7Tag", title.PageTags);
            // HasLabel accepts a space after the separator and ignores case.
            Assert.True(Cache.HasLabel("C7Main; C7Tag", "c7tag"));
            Cache.RemoveLabel(title, "C7MAIN");
            Assert.Equal(new[] { "C7Tag" }, Cache.GetLabelsArray(title.PageTags));

            var slots = new[] { Cache.AddBoolean("C7_Slot[0]", Origin_.Hmi), Cache.AddBoolean("C7_Slot[1]", Origin_.Hmi) };
            foreach (var slot in slots) slot.AddLabel("C7Tag");
            // FindVariablesByLabel returns the matches in registration order.
            Assert.Equal(new[] { title, slots[0], slots[1] }, Cache.FindVariablesByLabel("C7Tag"));
            // The expected result holds Title and only the first element of Slots.
            Assert.Equal(new[] { title, slots[0] }, Cache.GetVariablesByLabel(new Page { Title = title, Slots = slots }, "C7Tag"));
        }

        [Fact]
        public void NodeId_ConvertsBothWays()
        {
            // Each dotted segment is quoted and the array index stays outside the quotes.
            string nodeId = Cache.ConvertToOpcUaNodeId("DB_Memory.Tag[0].Value");

            Assert.Equal("\"DB_Memory\".\"Tag\"[0].\"Value\"", nodeId);
            Assert.Equal("DB_Memory.Tag[0].Value", Cache.ConvertFromOpcUaNodeId(nodeId));
            // A name with no dot has no node id form and throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Cache.ConvertToOpcUaNodeId("Tag"));
        }

        [Fact]
        public void Clear_ResetsFlagsAndDropsOnlyOpcUa()
        {
            var opc = Cache.AddBoolean("DB_C9.Run", Origin_.OpcUa);
            var hmi = Cache.AddBoolean("C9_Run", Origin_.Hmi);
            opc.ForceRead = true;
            hmi.ForcePageRead = true;

            Cache.ClearAllForceRead();
            Cache.ClearForcePageRead();
            // The two flag-clearing calls reset the flags on every variable. ClearAllOpcUa removes
            // only OpcUa-origin variables, so the Hmi one is still found.
            Cache.ClearAllOpcUa();

            Assert.False(opc.ForceRead || hmi.ForcePageRead);
            Assert.Null(Cache.GetVariableByName("DB_C9.Run"));
            Assert.Same(hmi, Cache.GetVariableByName("C9_Run"));
        }

        [Fact]
        public void Alias_MapsPrefixesAndExportsEachType()
        {
            // Reset empties the alias table, so the exported file lists just these three
            // variables.
            Alias.Reset();
            var run = Cache.AddBoolean("DB_Memory.C10.Run", Origin_.Hmi);
            var name = Cache.AddString("DB_C10Plc.This.Name", Origin_.Hmi);
            var count = Cache.AddNumeric("DB_C10.Count", VarType_.Int16, Origin_.Hmi, 0, 10, "");
            // "DB_Memory." is dropped whole, "DB_" is stripped, and the ".This" segment is
            // removed: DB_C10Plc.This.Name becomes C10Plc.Name.
            Assert.Equal(("C10.Run", "C10Plc.Name", "C10.Count"), (run.AliasName, name.AliasName, count.AliasName));

            // Writes the tab-separated mapping/alias_mapping.csv under the base directory. It has
            // a header, then rows sorted by alias with the original name and type.
            Alias.ExportMappingFile();

            Assert.Equal(new[] { "ALIAS\tORIGINALE\tTIPO", "C10.Count\tDB_C10.Count\tInt16", "C10.Run\tDB_Memory.C10.Run\tBool", "C10Plc.Name\tDB_C10Plc.This.Name\tString" },
                File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mapping", "alias_mapping.csv")));
        }

        [Fact]
        public void Clone_CopiesStateWithoutDelegates()
        {
            var level = Cache.AddNumeric("C11_Level", VarType_.Float, Origin_.Hmi, 0, 10, "m", value => { });
            level.PageTags = "C11Tag";
            Cache.UpdateVariableValue("C11_Level", "4.5");

            // Clone copies the name, type, raw value, tags, unit and range, but leaves Assignment
            // null.
            var copy = (Generic)level.Clone();

            Assert.NotSame(level, copy);
            Assert.Equal(("C11_Level", VarType_.Float, (object)"4.5", "C11Tag", "m", 10.0), (copy.Name, copy.VarType, copy.ValueRaw, copy.PageTags, copy.UM, copy.Max));
            Assert.Null(copy.Assignment);
        }
    }
}
