/*
 * Text helpers for editor-style work: extracting the word around a cursor, counting and splitting
 * lines, inserting text at a line, trimming spaces and deleting the word before a cursor.
 * Positions are zero-based character offsets. The word boundary is a space in GetWordBefore and
 * DeleteWordBefore, but any character other than a letter, digit or underscore in GetWordOver.
 * Several helpers return "" on empty input but throw on null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hmi_Bridge
{
    public class StringEx
    {
        /// <summary>
        /// Result of DeleteWordBefore: outWord holds the edited text and pos the cursor position
        /// after the deletion.
        /// </summary>
        public class RetInfoWord
        {
            public int pos;
            public string outWord;
        }

        /// <summary>
        /// Collects characters leftward from posStart-1 up to a space and reverses them: "set
        /// value" at 9 gives "value"; a position past the end gives "".
        /// </summary>
        public static string GetWordBefore(string Source, int posStart)
        {
            string TempWord = "";
            if (Source == null || Source.Length == 0) return "";

            posStart--;
            for (int i = posStart; i >= 0 && i < Source.Length; i--)
            {
                char cTemp = Source[i];
                if (cTemp == ' ') break;
                TempWord += cTemp;
            }
            TempWord = GetReverseStr(TempWord);
            return TempWord;
        }

        /// <summary>
        /// Joins the identifier part left of posStart with the part from posStart on: in
        /// "a.my_var+1" at 4 the backward scan gives "my" and the forward scan "_var", so the
        /// result is "my_var".
        /// </summary>
        public static string GetWordOver(string Source, int posStart)
        {
            string TempWord = "";
            if (Source == null || Source.Length == 0) return "";

            // A position past the end is pulled back to the last index, and a negative one to 0.
            if (posStart > Source.Length) posStart = Source.Length - 1;
            if (posStart < 0) posStart = 0;

            // Backwards search
            for (int i = posStart - 1; i >= 0; i--)
            {
                char cTemp = Source[i];

                if (!char.IsLetter(cTemp) && !char.IsNumber(cTemp) && cTemp != '_') break;
                TempWord += cTemp;
            }
            TempWord = GetReverseStr(TempWord);

            // Forwards search
            for (int i = posStart; i < Source.Length; i++)
            {
                char cTemp = Source[i];
                if (!char.IsLetter(cTemp) && !char.IsNumber(cTemp) && cTemp != '_') break;
                TempWord += cTemp;
            }

            return TempWord;
        }

        public static string GetReverseStr(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        public static string GetStringFromLines(string[] Lines, int LineStart, int LineEnd)
        {
            string RetLine = "";
            for (int i = LineStart; i < LineEnd + 30 && i < Lines.Length; i++)
                RetLine += Lines[i];

            return RetLine;
        }

        /// <summary>
        /// Counts '\n' before PosChar, giving a zero-based line number: "a\nb" at 2 gives 1; a
        /// position past the end gives -1.
        /// </summary>
        public static int GetNumLineFromPosChar(string Text, int PosChar)
        {
            if (Text.Length < PosChar) return -1;
            return Text.Take(PosChar).Count(c => c == '\n');
        }

        public static string GetEndLineFromText(string text)
        {
            string[] Lines = GetLinesFromText(text);
            if (Lines.Length == 0) return "";
            return Lines[Lines.Length - 1];
        }

        public static string InsertText(string Source, string TextToInsert, int Line)
        {
            List<string> SourceList = GetLinesFromText(Source).ToList();
            List<string> TextList = GetLinesFromText(TextToInsert).ToList();

            // Add empty lines if needed
            for (int i = SourceList.Count; i < Line; i++)
                SourceList.Add("");

            SourceList.InsertRange(Line, TextList);

            return string.Join(Environment.NewLine, SourceList);
        }

        public static bool isNumeric(string value)
        {
            double Num;
            return (double.TryParse(value, out Num));
        }

        /// <summary>
        /// True when the first occurrence of value is at or after the first ';': in "x = 1 ; x" the
        /// first "x" is at 0, so it is false; no ';' or no match also gives false.
        /// </summary>
        public static bool isComment(string value, string line)
        {
            if (value == null) return false;

            int indC = line.IndexOf(';');

            // Check if it's a comment
            return (line.IndexOf(value) >= indC && indC != -1);
        }

        public static string[] GetLinesFromText(string text)
        {
            // "\r\n" is listed first so a Windows line break counts as one break, not two.
            return text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        }
        // Remove all empty spaces ' ' before source
        public static string RemoveSpacesBefore(string source)
        {
            while (0 < source.Length)
            {
                if (source[0] != ' ') break;
                source = source.Remove(0, 1);
            }
            return source;
        }

        // Remove all empty spaces ' ' after source
        public static string RemoveSpacesAfter(string source)
        {
            while (0 < source.Length)
            {
                if (source[source.Length - 1] != ' ') break;
                source = source.Remove(source.Length - 1, 1);
            }
            return source;
        }

        /// <summary>
        /// Skips leading spaces and stops at the next space; tabs count as part of the word.
        /// </summary>
        public static string GetFirstWord(string line)
        {
            if (line == null || line.Length == 0) return "";
            bool wActive = false;
            string TempWord = "";

            for (int i = 0; i < line.Length; i++)
            {
                char cTemp = line[i];
                if (cTemp != ' ')
                {
                    TempWord += cTemp;
                    wActive = true;
                }
                else if (wActive)
                    break;
            }

            return TempWord;
        }

        /// <summary>
        /// Remove Word before cursor position in a given source string start at posStart and returning a new source after gigen word deleted
        /// </summary>
        public static RetInfoWord DeleteWordBefore(string Source, int posStart)
        {
            // "set value" at 9 removes "value", returning "set " and pos 4; if Remove throws, the
            // text comes back unchanged.
            if (Source.Length == 0) return new RetInfoWord() { outWord = "", pos = posStart };

            int wLen = 0;

            for (int i = posStart - 1; i >= 0 && i < Source.Length; i--)
            {
                if (Source[i] == ' ') break;
                wLen++;
            }

            try
            {
                Source = Source.Remove(posStart - wLen, wLen);
            }
            catch { }
            return new RetInfoWord() { outWord = Source, pos = posStart - wLen };
        }



        /// <summary>
        /// Upper-cases only the first character; a one-character string is fully upper-cased and ""
        /// stays "".
        /// </summary>
        public static string FirstLetterToUpper(string str)
        {
            if (str == null) return null;
            if (str.Length > 1) return char.ToUpper(str[0]) + str.Substring(1);
            return str.ToUpper();
        }

    }
}
