/*
 * Maps a value through a linear transform (value times Arg1 plus Arg2) and reverses it, with unset
 * arguments falling back to a slope of 1 and an offset of 0. Any converter type other than Linear
 * gives null.
 */
using System;

namespace IxleBex
{
    class ParamConverter
    {
        public enum ConverterType { Linear }

        public ConverterType Type { get; set; }
        public double? Arg1 { get; set; }
        public double? Arg2 { get; set; }

        public Condition IfCond { get; set; }
        public Condition IfNotCond { get; set; }
        
        public bool IsEnabled { get; set; } = true;

        public double? Convert(double value)
        {
            try
            {
                if (Type == ConverterType.Linear)
                {
                    // With Arg1 2 and Arg2 3, an input of 5 becomes 13.
                    double arg1 = Arg1 ?? 1;
                    double arg2 = Arg2 ?? 0;

                    return value * arg1 + arg2;
                }
            }
            catch { }

            // Reached when Type is not Linear or an exception was swallowed.
            return null;
        }

        public double? ConvertBack(double value)
        {
            try
            {
                if (Type == ConverterType.Linear)
                {
                    double arg1 = Arg1 ?? 1;
                    double arg2 = Arg2 ?? 0;

                    // This inverts Convert, so with Arg1 2 and Arg2 3, an input of 13 returns 5.
                    return (value - arg2) / arg1;
                }
            }
            catch { }

            return null;
        }
    }
}
