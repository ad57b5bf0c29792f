/*
 * Holds one enumeration option's display text and integer value, with optional IfCond and
 * IfNotCond conditions and an Available flag that starts true.
 */
namespace IxleBex
{
    internal class ParamEnum
    {
        public string Text { get; set; }
        public int Value { get; set; }
        public Condition IfCond { get; set; }
        public Condition IfNotCond { get; set; }
        public bool Available { get; set; } = true;
    }
}
