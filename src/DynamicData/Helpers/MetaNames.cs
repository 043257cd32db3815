/*
 * Gathers fixed text labels and one row count for dynamic data as constants, with no state or
 * methods to call.
 */
using System;

namespace LanvoRo.DynamicData.Helpers
{
    public static class MetaNames
    {
        /// <summary>
        /// Const values are copied into calling code when it is compiled, so any edit here needs
        /// dependent assemblies rebuilt.
        /// </summary>
        public const int META_ROWS = 7;
        public const string LANVORO_AUTHOR = "LanvoRo";
        public const string MODIFIABLE = "Modifiable";
        public const string TYPE_MODIFIABLE = "Modifiable (Type)";
        public const string ELEMENT_ID = "✌︎㋡";
        public const string UNMODIFIABLE = "Unmodifiable";
        public const string DEFAULT = "Default";
        public const string UNKNOWN = "Unknown";
        public const string TYPE_NAME = "Type Name (Text)";
        public const string EMPTY = "(CAN'T DETECT!)";
    }
}
