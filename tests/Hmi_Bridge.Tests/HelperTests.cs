/*
 * Tests the static helpers with fixed input and output pairs: StringEx for caret-based word and
 * line edits, FileEx for paths and names, XMLEasy for an XML round trip and list reshaping,
 * Converter for lenient parsing with fallbacks, time formatting, ID uniqueness under parallel
 * load, ColorEx blending and CloneJson deep copies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Hmi_Bridge.Tests
{
    public class HelperTests
    {
        [Fact]
        public void StringEx_FindsEditsAndSplitsText()
        {
            // The position 11 is the end of the text, so the word ending there is returned.
            Assert.Equal("world", StringEx.GetWordBefore("hello world", 11));
            // Index 4 falls inside foo_bar; the whole identifier comes back, bounded by the space
            // and the parenthesis.
            Assert.Equal("foo_bar", StringEx.GetWordOver("a foo_bar(b)", 4));
            var deleted = StringEx.DeleteWordBefore("hello world", 11);
            // DeleteWordBefore returns both the shortened text and the new caret position, 6.
            Assert.Equal(("hello ", 6), (deleted.outWord, deleted.pos));
            Assert.Equal("MOV", StringEx.GetFirstWord("  MOV A, B"));
            Assert.Equal("x  ", StringEx.RemoveSpacesBefore("  x  "));
            Assert.Equal("  x", StringEx.RemoveSpacesAfter("  x  "));
            Assert.Equal("Motor", StringEx.FirstLetterToUpper("motor"));
            Assert.Equal(string.Join(Environment.NewLine, "a", "x", "b"), StringEx.InsertText("a\nb", "x", 1));
            Assert.Equal(1, StringEx.GetNumLineFromPosChar("a\nb\nc", 3));
            // Both "\r\n" and a bare "\r" count as line breaks, so the last line is "c".
            Assert.Equal("c", StringEx.GetEndLineFromText("a\r\nb\rc"));
            Assert.Equal("bc", StringEx.GetStringFromLines(new[] { "a", "b", "c" }, 1, 1));
            // isComment is true only for a word that follows the ';' in the line.
            Assert.True(StringEx.isComment("x", "MOV A ; x"));
            Assert.False(StringEx.isComment("MOV", "MOV A ; x"));
            Assert.True(StringEx.isNumeric("2.5"));
        }

        [Fact]
        public void FileEx_SplitsPathsAndChecksNames()
        {
            var info = FileEx.GetInformation("/data/logs/report.csv");
            // The path, name and extension are split; PathFileNameExt rejoins them with a
            // backslash whatever separator the input used.
            Assert.Equal(("/data/logs", "report", "csv", "report.csv", "/data/logs\\report.csv"),
                (info.Path, info.FileName, info.Extension, info.FileNameExt, info.PathFileNameExt));
            // GetPathPrev drops the last segment and keeps the trailing backslash; a bare drive
            // gains one.
            Assert.Equal("C:\\a\\", FileEx.GetPathPrev("C:\\a\\b"));
            Assert.Equal("C:\\", FileEx.GetPathPrev("C:"));
            Assert.True(FileEx.IsValidFileName("report.csv"));
            Assert.False(FileEx.IsValidFileName("a/b"));
            // A 256-character name is rejected as too long.
            Assert.False(FileEx.IsValidFileName(new string('a', 256)));
            string file = Path.GetTempFileName();
            Assert.Equal(File.GetLastWriteTime(file).ToString("dd/MM/yy HH:mm:ss"), FileEx.GetLastModified(file));
            // The date is formatted as dd/MM/yy HH:mm:ss, and a missing file yields an empty
            // string.
            Assert.Equal("", FileEx.GetLastModified(file + ".missing"));
        }

        [Fact]
        public void XMLEasy_WritesReadsAndConvertsLists()
        {
            // XMLEasy keeps its file name and ListMultiData in static members, so each step here
            // acts on shared state.
            XMLEasy.FileName = Path.GetTempFileName();
            var written = new List<XMLEasy.singleData> { new XMLEasy.singleData { Name = "a", Value = "1" } };
            Assert.True(XMLEasy.XmlWriteObject(written));
            var read = new List<XMLEasy.singleData>();
            Assert.True(XMLEasy.XmReadObject(ref read));
            Assert.Equal(("a", "1"), (read[0].Name, read[0].Value));

            XMLEasy.ListMultiData.Clear();
            XMLEasy.ListMultiData.Add(new XMLEasy.multiData { Name = "a", Values = { "1", "2" } });
            XMLEasy.ListMultiData.Add(new XMLEasy.multiData { Name = "b" });
            // Flattens the lists, passing "-" as the text for empty groups. The names and values
            // are then swapped and regrouped: group "1" now holds "a", and the empty group b comes
            // back as "-" holding "b".
            XMLEasy.PutMultiToSingleData("-");
            XMLEasy.InvertDataInSingleData();
            XMLEasy.PutSingleToMultiData();
            Assert.Equal(("1", "a", "-", "b"), (XMLEasy.ListMultiData[0].Name, XMLEasy.ListMultiData[0].Values[0], XMLEasy.ListMultiData[1].Name, XMLEasy.ListMultiData[1].Values[0]));

            XMLEasy.FileName = XMLEasy.FileName + ".missing";
            // Reading a file that does not exist returns false.
            Assert.False(XMLEasy.XmReadObject(ref read));
        }

        [Fact]
        public void Converter_ParsesBooleansNumbersAndFallsBack()
        {
            // ToInt maps "True" and false to 1 and 0 and parses "42". Lowercase "true" and null
            // fall back to -1.
            Assert.Equal((1, 0, 42, -1, -1), (Converter.ToInt("True", -1), Converter.ToInt(false, -1), Converter.ToInt("42", -1), Converter.ToInt("true", -1), Converter.ToInt(null, -1)));
            // A negative text gives the uint fallback 7; true gives 1.
            Assert.Equal((7u, 1u), (Converter.ToUint("-1", 7), Converter.ToUint(true, 7)));
            Assert.Equal((2.5, 9.0), (Converter.ToDouble("2.5", 9), Converter.ToDouble("x", 9)));
            Assert.Equal("42", IntFormatter.ToText(42));
        }

        [Fact]
        public void TimeAndIds_FormatAndDiffer()
        {
            // 3725 s is 1 h 2 min 5 s. Below one hour the hours part is omitted, so 125 s is
            // "02m:05s".
            Assert.Equal("01h:02m:05s", DateTimeHelper.FormatSecondsToHHMMSS(3725));
            Assert.Equal("02m:05s", DateTimeHelper.FormatSecondsToHHMMSS(125));
            Assert.NotEqual(IdGenerator.GenerateID(), IdGenerator.GenerateID());
            var ids = new ConcurrentBag<string>();
            // Twenty thousand IDs generated on parallel threads must all be distinct.
            Parallel.For(0, 20000, i => ids.Add(IdGenerator.GenerateID()));
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }

        [Fact]
        public void ColorEx_BlendsWithOpacity()
        {
            // The weight 0.25 applies to the first color: red 255 × 0.25 = 63.75 becomes 63 and
            // blue 255 × 0.75 = 191.25 becomes 191, with fractions dropped. The last argument sets
            // alpha to 128.
            Assert.Equal(Color.FromArgb(128, 63, 0, 191), Color.FromArgb(255, 0, 0).Blend(Color.FromArgb(0, 0, 255), 0.25, 128));
        }

        [Fact]
        public void CloneJson_CopiesPlainObject()
        {
            var source = new XMLEasy.multiData { Name = "a", Values = { "1", "2" } };

            var copy = source.CloneJson();

            // CloneJson makes a deep copy, so the Values list is a new instance with equal
            // contents.
            Assert.NotSame(source.Values, copy.Values);
            Assert.Equal("a", copy.Name);
            Assert.Equal(new[] { "1", "2" }, copy.Values);
        }
    }
}
