/*
 * Holds optional Min and Max bounds, either of which may be null, with IfCond and IfNotCond
 * conditions and an Available flag that starts true.
 */
namespace IxleBex
{
    internal class ParamValueRange
    {
        public double? Min { get; set; }
        public double? Max { get; set; }
        public Condition IfCond { get; set; }
        public Condition IfNotCond { get; set; }
        public bool Available { get; set; } = true;
    }
}
