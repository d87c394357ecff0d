/*
 * Data classes that mirror the variables JSON file: a root list of NodeJson trees, each node
 * carrying name, data type, metadata, an optional value and child nodes.
 */
using System;
using System.Collections.Generic;

namespace Hmi_Bridge.Models
{
    // Mappa 1:1 il JSON su disco
    public class VariablesJson
    {
        public List<NodeJson> Structure { get; set; } = new List<NodeJson>();
    }

    public class NodeJson
    {
        public string Name { get; set; } = "";
        public string DataType { get; set; } = "";
        public DateTime LastModified { get; set; } = DateTime.Now;

        public string Description { get; set; }
        public string Config { get; set; }

        public string ParentDataType { get; set; }
        public int Level { get; set; }
        public string FullPath { get; set; }
        public bool IsLeaf { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// Children stays null unless set, unlike Structure, which starts as an empty list.
        /// </summary>
        public List<NodeJson> Children { get; set; }
    }
}
