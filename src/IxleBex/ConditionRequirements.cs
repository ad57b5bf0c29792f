/*
 * Holds the two leaf tests that a condition is built from: a firmware revision window and a
 * required value of another device parameter. Both tests pass when there is nothing to check
 * against, so an unknown revision or an unread parameter never blocks anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.XPath;
using Utils;

namespace IxleBex
{
    class RequiredFwRev
    {
        public Version MinRev { get; set; }
        public Version MaxRev { get; set; }

        /// <summary>
        /// Bounds are inclusive: with Min 1.2 and Max 2.0, revision 2.0 passes and 2.1 fails. A
        /// null revision or a null bound is not checked.
        /// </summary>
        public bool IsSatisfied(Version rev)
        {
            if (rev != null)
            {
                if ((MinRev != null && rev < MinRev) || (MaxRev != null && rev > MaxRev))
                {
                    return false;
                }
            }
            return true;
        }
    }

    class RequiredSetting
    {
        public string ParamId { get; set; }
        public string ExactValue { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }

        public bool IsSatisfied(List<Parameter> paramList)
        {
            Parameter param = paramList.Where(p => p.Id == ParamId).FirstOrDefault();
            if (param == null || param.RawValue == null)
            {
                return true;
            }
            if (ExactValue != null && !param.GetRawFromValueStr(ExactValue, false).SequenceEqual(param.RawValue))
            {
                return false;
            }

            double paramVal = param.GetValueNumFromRaw(param.RawValue);
            if (MinValue != null)
            {
                // Each bound goes through the parameter's own conversion, from string to raw to
                // number, so it is compared in the same units as the parameter's value.
                double minVal = param.GetValueNumFromRaw(param.GetRawFromValueStr(MinValue, false));
                if (paramVal < minVal)
                {
                    return false;
                }
            }
            if (MaxValue != null)
            {
                double maxVal = param.GetValueNumFromRaw(param.GetRawFromValueStr(MaxValue, false));
                if (paramVal > maxVal)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
