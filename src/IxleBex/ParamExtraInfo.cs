/*
 * Holds a text tagged as either a Note or a Unit, empty by default, with optional IfCond and
 * IfNotCond conditions and an Available flag that starts true.
 */
using System;

namespace IxleBex
{
    internal class ParamExtraInfo
    {
        public enum InfoType
        {
            Note, Unit
        }
        public InfoType Type { get; set; }
        public string Text { get; set; } = string.Empty;
        public Condition IfCond { get; set; }
        public Condition IfNotCond { get; set; }
        public bool Available { get; set; } = true;
    }
}
