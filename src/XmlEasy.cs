/*
 * Reads and writes whole objects as indented XML at the static FileName using XmlSerializer,
 * reporting success as a bool instead of throwing. It also keeps two static name/value lists, one
 * with several values per name and one with a single value, and converts between them or swaps
 * names with values. All state is static, so every caller shares one file name and one pair of
 * lists; FileName must be set before reading or writing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Hmi_Bridge
{
    public class XMLEasy
    {
        public static string FileName = "";
        public static List<multiData> ListMultiData = new List<multiData>();
        public static List<singleData> ListSingleData = new List<singleData>();

        public static bool XmlWriteObject(object classObj)
        {
            // The serializer is built before the try, so a null classObj throws instead of
            // returning false.
            XmlSerializer xmlSerializer = new XmlSerializer(classObj.GetType());
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            try
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(FileName, xmlSettings))
                {
                    xmlSerializer.Serialize(xmlWriter, classObj);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// OutObj is replaced only on success; on failure it keeps its previous value.
        /// </summary>
        public static bool XmReadObject<T>(ref T OutObj)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            try
            {
                using (XmlReader xmlReader = XmlReader.Create(FileName))
                {
                    OutObj = (T)xmlSerializer.Deserialize(xmlReader);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only the first value of each entry: {"A", ["1","2"]} becomes {"A","1"}, and an
        /// entry with no values gets ValueNull.
        /// </summary>
        public static void PutMultiToSingleData(string ValueNull = "")
        {
            ListSingleData.Clear();

            foreach (multiData md in ListMultiData)
            {
                ListSingleData.Add(new singleData()
                {
                    Name = md.Name,
                    Value = md.Values.Count >= 1 ? md.Values[0] : ValueNull
                });
            }
        }

        /// <summary>
        /// Rebuilds the multi-value list from scratch, wrapping each single value in a one-element
        /// list.
        /// </summary>
        public static void PutSingleToMultiData()
        {
            ListMultiData.Clear();

            foreach (singleData sd in ListSingleData)
            {
                ListMultiData.Add(new multiData()
                {
                    Name = sd.Name,
                    Values = new List<string>() { sd.Value }
                });
            }
        }

        /// <summary>
        /// Swaps name and value in every entry, so {"A","1"} becomes {"1","A"}; duplicate names are
        /// kept because the lists are plain lists.
        /// </summary>
        public static void InvertDataInSingleData()
        {
            List<singleData> OutputTemp = new List<singleData>();

            foreach (singleData sd in ListSingleData)
            {
                OutputTemp.Add(new singleData()
                {
                    Name = sd.Value,
                    Value = sd.Name
                });
            }

            ListSingleData.Clear();
            ListSingleData.AddRange(OutputTemp);
        }

        public class multiData
        {
            public string Name = "";
            public List<string> Values = new List<string>();
        }

        public class singleData
        {
            public string Name = "";
            public string Value = "";
        }
    }
}
