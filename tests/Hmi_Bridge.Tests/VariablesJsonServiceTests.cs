/*
 * Tests VariablesJsonService on small JSON trees written to temporary files. LoadIntoCache should
 * register typed PLC leaves with config merged from their data types. LoadVariablesAsync should
 * write a missing file, add missing roots and reject invalid JSON while keeping the earlier data.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Hmi_Bridge.Services;
using Xunit;

namespace Hmi_Bridge.Tests
{
    public class VariablesJsonServiceTests
    {
        /// <summary>
        /// Each call makes its own directory, so files saved by the service never collide. With no
        /// JSON, only the path is returned and the file does not exist.
        /// </summary>
        private static string TempFile(string json = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "hmi_bridge_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "variables.json");
            // The JSON is written with single quotes, and every quote is swapped to a double quote
            // before saving.
            if (json != null) File.WriteAllText(path, json.Replace('\'', '"'));
            return path;
        }

        private static string Leaf(string name, string dataType, string extra = "")
        {
            // Builds a leaf under OpcUa.PlcVariables.DB_S1; extra is spliced in before the closing
            // brace to add properties such as config.
            return $"{{'name':'{name}','fullPath':'OpcUa.PlcVariables.DB_S1.{name}','isLeaf':true,'dataType':'{dataType}'{extra}}}";
        }

        [Fact]
        public async Task LoadIntoCache_RegistersTypedLeavesWithMergedConfig()
        {
            string path = TempFile("{'structure':[{'name':'OpcUa','children':["
                + "{'name':'PlcDataTypes','children':[{'name':'UDT_S1','children':[{'name':'Speed','config':'min:0,max:100,unit:rpm'}]}]},"
                + "{'name':'PlcVariables','children':[{'name':'DB_S1','fullPath':'OpcUa.PlcVariables.DB_S1','children':["
                + Leaf("Run", "Bool") + "," + Leaf("Count", "Int") + "," + Leaf("Text", "String") + ","
                + Leaf("Recipe", "UDT_Recipe") + "," + Leaf("Speed", "Real", ",'parentDataType':'UDT_S1','config':'max:50'") + ","
                + Leaf("Hidden", "Bool", ",'config':'isVisible:false'") + "," + Leaf("Trend", "Real") + "," + Leaf("Trend[0]", "Real") + ","
                + "{'name':'Off','fullPath':'OpcUa.PlcVariables.DB_S1.Off','config':'Bypass:true','children':[" + Leaf("Off.X", "Bool") + "]}"
                + "]}]}]}]}");
            int loaded = 0;
            Action onLoaded = () => loaded++;
            // OnVariablesLoaded is static, so the counter is detached afterwards; one load must
            // raise it exactly once.
            VariablesJsonService.OnVariablesLoaded += onLoaded;
            try
            {
                await new VariablesJsonService().LoadIntoCache(path);
            }
            finally
            {
                VariablesJsonService.OnVariablesLoaded -= onLoaded;
            }

            Assert.Equal(1, loaded);
            Assert.Equal(Generic.VarType_.Bool, Cache.GetVariableByName("DB_S1.Run").VarType);
            var count = Cache.GetVariableByName("DB_S1.Count");
            // "Int" maps to Int16, with the full Int16 range as its limits.
            Assert.Equal((Generic.VarType_.Int16, -32768.0, 32767.0), (count.VarType, count.Min, count.Max));
            Assert.Equal(Generic.VarType_.String, Cache.GetVariableByName("DB_S1.Text").VarType);
            var recipe = Cache.GetVariableByName("DB_S1.Recipe");
            // The unknown type UDT_Recipe falls back to String with unit "Custom".
            Assert.Equal((Generic.VarType_.String, "Custom"), (recipe.VarType, recipe.UM));
            var speed = Cache.GetVariableByName("DB_S1.Speed");
            // Speed inherits min 0 and unit rpm from UDT_S1; its own "max:50" overrides the
            // inherited 100.
            Assert.Equal((Generic.VarType_.Float, 0.0, 50.0, "rpm"), (speed.VarType, speed.Min, speed.Max, speed.UM));
            var trend = Cache.GetVariableByName("DB_S1.Trend[0]");
            // Trend[0] has no config, yet gets the range 0 to 1000.
            Assert.Equal((0.0, 1000.0), (trend.Min, trend.Max));
            // Hidden is not loaded because of isVisible:false, and Off.X because its parent is set
            // to Bypass:true. The plain Trend entry is dropped while Trend[0] exists.
            Assert.Null(Cache.GetVariableByName("DB_S1.Hidden"));
            Assert.Null(Cache.GetVariableByName("DB_S1.Off.X"));
            Assert.Null(Cache.GetVariableByName("DB_S1.Trend"));
            // The file is saved back after loading; the dropped Trend entry is gone from it, and
            // Trend[0] remains.
            string saved = File.ReadAllText(path);
            Assert.DoesNotContain("\"Trend\"", saved);
            Assert.Contains("\"Trend[0]\"", saved);
        }

        [Fact]
        public async Task LoadVariablesAsync_WritesMissingFileAndRepairsRoots()
        {
            string missing = TempFile();
            // The first load creates the file, and the second reads it: the OpcUa root holds
            // PlcDataTypes, then PlcVariables.
            await new VariablesJsonService().LoadVariablesAsync(missing);
            var written = await new VariablesJsonService().LoadVariablesAsync(missing);
            Assert.Equal(new[] { "PlcDataTypes", "PlcVariables" }, written.Structure.Single(n => n.Name == "OpcUa").Children.Select(n => n.Name));

            string partial = TempFile("{'structure':[{'name':'OpcUa','children':[{'name':'PlcDataTypes','children':["
                + "{'name':'UDT_S2','children':[{'name':'Speed','config':'min:0,max:100'}]}]}]}]}");
            var service = new VariablesJsonService();
            // The file has no PlcVariables node, so loading adds an empty one.
            await service.LoadVariablesAsync(partial);
            Assert.NotNull(service.GetPlcVariablesRoot());
            Assert.Empty(service.GetPlcVariables());
            Assert.Equal("UDT_S2", service.GetPlcDataTypes().Single().Name);
            // The display config is a dictionary of key to text, here max to "100".
            Assert.Equal("100", service.GetInheritedConfigForDisplay("UDT_S2", "Speed")["max"]);
            Assert.True(service.HasInheritedConfig("UDT_S2", "Speed"));
            Assert.False(service.HasInheritedConfig("UDT_S2", "Torque"));

            File.WriteAllText(partial, "{");
            // The broken file gets a newer write time; the load then returns null and the data
            // loaded earlier stays in place.
            File.SetLastWriteTime(partial, DateTime.Now.AddMinutes(1));
            Assert.Null(await service.LoadVariablesAsync(partial));
            Assert.Equal("UDT_S2", service.GetPlcDataTypes().Single().Name);
        }
    }
}
