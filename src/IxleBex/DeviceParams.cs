/*
 * Indexes the feature description XML files by firmware project and variant id once, in the static
 * constructor, then builds the parameter model of one file on demand. Load picks the first indexed
 * file for the given ids and runs the private constructor. That constructor reads the conditions
 * first, then the parameters, whose If and IfNot attributes are resolved against those conditions,
 * then the features, which add titles and further conditions. Every parameter change, and every
 * change of FirmwareRev, re-runs EvaluateAllConditions, which recomputes the availability of
 * parameters and of their enums, converters, extra infos and ranges. Any exception while building
 * makes Load return null instead of a partial model.
 */
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Globalization;
using GalaSoft.MvvmLight;

namespace IxleBex
{
    internal class DeviceParams
    {
        /// <summary>
        /// Index entry: one file path with the two ids read from its root element, both -1 when the
        /// attribute is missing.
        /// </summary>
        private class FdfBriefInfo
        {
            public string FilePath { get; set; }
            public int FwProjectId { get; set; }
            public int FwVariantId { get; set; }
        }

        /// <summary>
        /// A relative path, so it is resolved against the process's current directory.
        /// </summary>
        private const string _fdfDirectory = @"Services\Parameter\Feature description files";
        /// <summary>
        /// Shared by all instances and filled only by the static constructor; Load searches it in
        /// enumeration order.
        /// </summary>
        private static List<FdfBriefInfo> _fdfList = new();
        /// <summary>
        /// Filled before any parameter is parsed, because GetParamFromXml looks up conditions by id
        /// in this list. An id with no match resolves to null, which counts as no condition.
        /// </summary>
        private readonly List<Condition> _conditionList;
        private Version _firmwareRev;
        public List<Parameter> ParamList { get; set; }
        /// <summary>
        /// Version compares by value, so setting an equal revision skips re-evaluation, while a
        /// different one re-evaluates every parameter against it.
        /// </summary>
        public Version FirmwareRev
        {
            get => _firmwareRev;
            set
            {
                if(_firmwareRev != value)
                {
                    _firmwareRev = value;
                    EvaluateAllConditions();
                }
            }
        }
        
        /// <summary>
        /// Runs once, before the first use of the class. When the directory is missing it is
        /// created and the index stays empty, so every Load returns null for the rest of the
        /// process.
        /// </summary>
        static DeviceParams()
        {
            if(!Directory.Exists(_fdfDirectory) && !ViewModelBase.IsInDesignModeStatic)
            {
                System.IO.Directory.CreateDirectory(_fdfDirectory);
                return;
            }
            else
            {
                // Walk the directory tree and find all FDF files.
                foreach(string fdfFile in Directory.EnumerateFiles(_fdfDirectory, "*.xml", System.IO.SearchOption.AllDirectories))
                {
                    // A file that is not well-formed XML, or a failed id parse, drops just this
                    // file from the index.
                    try
                    {
                        // Find the FwProjectId and FwVariantId from the root element.
                        XElement fdfRootElem = XDocument.Load(fdfFile)?.Element("FeatureDescription");
                        // A missing attribute gives -1, so a file without ids is still indexed and
                        // can only be found by Load(-1, -1).
                        string sFwProjectId = fdfRootElem?.Attribute("FwProjectId")?.Value ?? "-1";
                        string sFwVariantId = fdfRootElem?.Attribute("FwVariantId")?.Value ?? "-1";

                        // A "0x" prefix is parsed as hex ("0x1A" gives 26), anything else as decimal.
                        FdfBriefInfo fdf = new()
                        {
                            FilePath = fdfFile,
                            FwProjectId = sFwProjectId.StartsWith("0x") ? Convert.ToInt32(sFwProjectId, 16) : int.Parse(sFwProjectId),
                            FwVariantId = sFwVariantId.StartsWith("0x") ? Convert.ToInt32(sFwVariantId, 16) : int.Parse(sFwVariantId)
                        };

                        _fdfList.Add(fdf);
                        continue;
                    }
                    catch
                    {
                        // Skip invalid conversion and parameter format,
                        // as it indicates the FDF file is invalid.
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Throws when something it needs is absent, such as the ConditionList, ParamList or
        /// FeatureList element or a required attribute; Load turns that into null.
        /// </summary>
        private DeviceParams(string fdfPath)
        {
            XElement featDescElem = XElement.Load(fdfPath);

            // Add all conditions to the list.
            _conditionList = new()
            ;
            List<XElement> condElemList = featDescElem.Element("ConditionList").Elements("Condition").ToList();
            foreach(var condElem in condElemList)
                _conditionList.Add(GetConditionFromXml(condElem));
            
            
            // Translate all parameters.
            ParamList = new();
            List<XElement> paramElemList = featDescElem.Element("ParamList").Elements("Param").ToList();
            foreach(var paramElem in paramElemList)
            {
                Parameter param = GetParamFromXml(paramElem);
                ParamList.Add(param);
                // Any parameter change re-evaluates all conditions, because a RequiredSetting in
                // any condition may read this parameter's raw value.
                param.EventParamChanged += aParam =>
                {
                    EvaluateAllConditions();
                };
            }
            
            // Parse the "Feature" elements the associate the parameters with the features they related to.
            List<XElement> featureElemList = featDescElem.Element("FeatureList").Elements("Feature").ToList();

            foreach(var featureElem in featureElemList)
            {
                Condition ifCond = null;
                Condition ifNotCond = null;

                // Check the conditions of this feature description.
                if(featureElem.Attribute("If") is not null)
                {
                    string sIf = featureElem.Attribute("If").Value;
                    // An unknown id leaves the condition null, which EvaluateAllConditions treats
                    // as met for If and as not blocking for IfNot.
                    ifCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                }

                if(featureElem.Attribute("IfNot") is not null)
                {
                    string sIfNot = featureElem.Attribute("IfNot").Value;
                    ifNotCond = _conditionList?.Where(c => c.Id == sIfNot).FirstOrDefault();
                }

                // Find the parameters used for this feature.
                string featureTitle = featureElem.Element("Text")?.Value ?? featureElem.Element("Description")?.Value;

                if(featureTitle is not null)
                {
                    foreach(var paramDesc in featureElem.Elements("CommonSetting"))
                    {
                        string sParamId = paramDesc.Attribute("Param").Value;
                        Parameter param = ParamList?.Where(p => p.Id == sParamId).FirstOrDefault();

                        if(param is not null)
                        {
                            // A parameter listed in several features takes the title of the last
                            // one. It keeps the first condition it got, whether that came from its
                            // own Param element or from an earlier feature.
                            param.Feature = featureTitle;

                            if(param.IfCond is null)
                                param.IfCond = ifCond;

                            if(param.IfNotCond is null)
                                param.IfNotCond = ifNotCond;
                        }
                    }

                }
            }
            
            ParamList.Where(param => param.UiDataType == "BOOL").ToList().ForEach(param => param.ParsedValue = "0");
            // FirmwareRev is still null at this point; setting it later through the property
            // re-evaluates with the real revision.
            EvaluateAllConditions();
        }


        /// <summary>
        /// Builds one Parameter from a Param element. The ID, PUC and DataType attributes and the
        /// Text element are required, and a missing one throws through to Load. Optional child
        /// lists stay null when absent, which is why EvaluateAllConditions reaches them with ?.
        /// </summary>
        private Parameter GetParamFromXml(XElement paramElem)
        {
            // A hex PUC is parsed as a 16-bit unsigned value, so "0x112" gives 274; decimal text
            // goes through int.Parse.
            Parameter param = new()
            {
                Id = paramElem.Attribute("ID").Value,
                Text = paramElem.Element("Text").Value,
                Description = paramElem.Element("Description")?.Value,
                Puc = paramElem.Attribute("PUC").Value.StartsWith("0x") ? Convert.ToUInt16(paramElem.Attribute("PUC").Value, 16) : int.Parse(paramElem.Attribute("PUC").Value)
            };

            if(paramElem.Attribute("FactoryPUC") is not null)
                param.FactoryPuc = paramElem.Attribute("FactoryPUC").Value.StartsWith("0x") ? Convert.ToUInt16(paramElem.Attribute("FactoryPUC").Value, 16) : int.Parse(paramElem.Attribute("FactoryPUC").Value);

            param.RawDataType = paramElem.Attribute("DataType").Value;
            // UIDataType falls back to DataType, so a parameter whose DataType is BOOL is also
            // caught by the BOOL check in the constructor.
            param.UiDataType = paramElem.Attribute("UIDataType")?.Value ?? paramElem.Attribute("DataType").Value;

            if(paramElem.Attribute("Scale") is not null)
            {
                // Hex scales are whole numbers only. Decimal scales are read with a dot as the
                // decimal point, whatever the culture. A zero scale is replaced by 1.
                param.Scale = paramElem.Attribute("Scale").Value.StartsWith("0x") ? Convert.ToUInt32(paramElem.Attribute("Scale").Value, 16) : double.Parse(paramElem.Attribute("Scale").Value, CultureInfo.InvariantCulture);
                if(param.Scale == 0)
                    param.Scale = 1;
            }

            if(paramElem.Attribute("If") is not null)
            {
                string sIf = paramElem.Attribute("If").Value;
                param.IfCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
            }

            if(paramElem.Attribute("IfNot") is not null)
            {
                string sIfNot = paramElem.Attribute("IfNot").Value;
                param.IfNotCond = _conditionList?.Where(c => c.Id == sIfNot).FirstOrDefault();
            }

            // Any right that isn't named stays at the Parameter default.
            if(paramElem.Element("AccessRight") is not null)
            {
                if(paramElem.Element("AccessRight").Attribute("Operator") is not null)
                    param.OperatorAccess = ParseAccessRight(paramElem.Element("AccessRight").Attribute("Operator").Value);

                if(paramElem.Element("AccessRight").Attribute("Technician") is not null)
                    param.TechnicianAccess = ParseAccessRight(paramElem.Element("AccessRight").Attribute("Technician").Value);

                if(paramElem.Element("AccessRight").Attribute("Admin") is not null)
                    param.AdminAccess = ParseAccessRight(paramElem.Element("AccessRight").Attribute("Admin").Value);
            }

            if(paramElem.Element("Range") is not null)
            {
                // Each Range, Enum, Converter and ExtraInfo child keeps its own If and IfNot for
                // later evaluation, and every child is kept whether or not it is available now.
                param.RangeList = new();
                List<XElement> rangeElemList = paramElem.Elements("Range").ToList();

                foreach(var rangeElem in rangeElemList)
                {
                    ParamValueRange range = new();

                    // Hex bounds are unsigned 32-bit integers. Decimal bounds use the invariant
                    // culture, so "1.5" means one and a half in any locale. An absent bound stays
                    // at the ParamValueRange default.
                    string sMin = rangeElem.Attribute("Min")?.Value;
                    if(sMin is not null)
                        range.Min = sMin.StartsWith("0x") ? Convert.ToUInt32(sMin, 16) : double.Parse(sMin, CultureInfo.InvariantCulture);

                    string sMax = rangeElem.Attribute("Max")?.Value;
                    if(sMax is not null)
                        range.Max = sMax.StartsWith("0x") ? Convert.ToUInt32(sMax, 16) : double.Parse(sMax, CultureInfo.InvariantCulture);

                    if(rangeElem.Attribute("If") is not null)
                    {
                        string sIf = rangeElem.Attribute("If").Value;
                        range.IfCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }

                    if(rangeElem.Attribute("IfNot") is not null)
                    {
                        string sIf = rangeElem.Attribute("IfNot").Value;
                        range.IfNotCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }

                    param.RangeList.Add(range);
                }
            }

            if(paramElem.Element("Enum") is not null)
            {
                // UnConditionalEnumList keeps every Enum. EnumList is the filtered list shown to
                // users, and EvaluateAllConditions rebuilds it whenever any enum's availability
                // flips.
                param.UnConditionalEnumList = new();
                List<XElement> enumElemList = paramElem.Elements("Enum").ToList();

                foreach(var enumElem in enumElemList)
                {
                    ParamEnum paramEnum = new();

                    paramEnum.Text = enumElem.Attribute("Text").Value;
                    // Enum values parse hex as signed 32-bit, unlike ranges, scales and converter
                    // arguments.
                    paramEnum.Value = enumElem.Attribute("Value").Value.StartsWith("0x") ? Convert.ToInt32(enumElem.Attribute("Value").Value, 16) : int.Parse(enumElem.Attribute("Value").Value);

                    if(enumElem.Attribute("If") is not null)
                    {
                        string sIf = enumElem.Attribute("If").Value;
                        paramEnum.IfCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }
                    
                    if(enumElem.Attribute("IfNot") is not null)
                    {
                        string sIf = enumElem.Attribute("IfNot").Value;
                        paramEnum.IfNotCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }

                    param.UnConditionalEnumList.Add(paramEnum);
                }

                // Add those enums that are available.
                param.EnumList = param.UnConditionalEnumList.Where(enumItem => enumItem.Available).ToList();
            }

            // Parse converter elements.
            if(paramElem.Element("Converter") is not null)
            {
                param.ConverterList = new();
                List<XElement> converterElemList = paramElem.Elements("Converter").ToList();

                foreach(var converterElem in converterElemList)
                {
                    ParamConverter converter = new();
                    // Only the exact text LINEAR sets a type; any other or missing Type leaves the
                    // converter's default type.
                    if(converterElem.Attribute("Type") is not null && converterElem.Attribute("Type").Value == "LINEAR")
                        converter.Type = ParamConverter.ConverterType.Linear;
                    
                    string sArg1 = converterElem.Attribute("Arg1")?.Value;
                    if(sArg1 is not null)
                        converter.Arg1 = sArg1.StartsWith("0x") ? Convert.ToUInt32(sArg1, 16) : double.Parse(sArg1, CultureInfo.InvariantCulture);
                    
                    string sArg2 = converterElem.Attribute("Arg2")?.Value;
                    if(sArg2 is not null)
                        converter.Arg2 = sArg2.StartsWith("0x") ? Convert.ToUInt32(sArg2, 16) : double.Parse(sArg2, CultureInfo.InvariantCulture);

                    if(converterElem.Attribute("If") is not null)
                    {
                        string sIf = converterElem.Attribute("If").Value;
                        converter.IfCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }

                    if(converterElem.Attribute("IfNot") is not null)
                    {
                        string sIf = converterElem.Attribute("IfNot").Value;
                        converter.IfNotCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }

                    param.ConverterList.Add(converter);
                }
            }

            // Parse extra info elements.
            if(paramElem.Element("ExtraInfo") is not null)
            {
                param.ExtraInfoList = new();
                List<XElement> extraInfoElemList = paramElem.Elements("ExtraInfo").ToList();

                foreach(var extraInfoElem in extraInfoElemList)
                {
                    ParamExtraInfo extraInfo = new();
                    if(extraInfoElem.Attribute("Type") is not null)
                    {
                        string sType = extraInfoElem.Attribute("Type").Value;
                        // Only NOTE and UNIT are recognised; any other Type keeps the default.
                        if(sType == "NOTE")
                        {
                            extraInfo.Type = ParamExtraInfo.InfoType.Note;
                        }
                        else if(sType == "UNIT")
                        {
                            extraInfo.Type = ParamExtraInfo.InfoType.Unit;
                        }
                    }

                    if(extraInfoElem.Attribute("Text") is not null)
                        extraInfo.Text = extraInfoElem.Attribute("Text").Value;

                    if(extraInfoElem.Attribute("If") is not null)
                    {
                        string sIf = extraInfoElem.Attribute("If").Value;
                        extraInfo.IfCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }

                    if(extraInfoElem.Attribute("IfNot") is not null)
                    {
                        string sIf = extraInfoElem.Attribute("IfNot").Value;
                        extraInfo.IfNotCond = _conditionList?.Where(c => c.Id == sIf).FirstOrDefault();
                    }

                    param.ExtraInfoList.Add(extraInfo);
                }
            }

            if(paramElem.Element("Default") is not null)
            {
                string sDefaultVal = paramElem.Element("Default").Attribute("Value").Value;
                // Stays null without a Default element, and FilterParamsByUser then turns factory
                // reset off for the parameter. A Default element without a Value attribute throws.
                param.Default = param.GetRawFromValueStr(sDefaultVal, true);
            }

            return param;
        }
        

        /// <summary>
        /// Parses a Condition element recursively, so nested Condition children become
        /// SubConditionList entries at any depth. Type falls back to "AND"; how Type combines the
        /// parts is up to Condition itself.
        /// </summary>
        private Condition GetConditionFromXml(XElement condElem)
        {
            Condition condition = new()
            {
                Id = condElem.Attribute("ID")?.Value,
                Type = condElem.Attribute("Type")?.Value ?? "AND"
            };

            if(condElem.Element("RequiredFwRev") is not null)
            {
                condition.RequiredFwRevList = new();
                List<XElement> requiredFwRevList = condElem.Elements("RequiredFwRev").ToList();

                foreach(var requiredFwRev in requiredFwRevList)
                {
                    // Version needs dotted numeric text such as "1.2" or "1.2.3"; anything else
                    // throws and fails the whole load.
                    RequiredFwRev fwRevCond = new()
                    {
                        MinRev = requiredFwRev.Attribute("Min") is not null ? new Version(requiredFwRev.Attribute("Min").Value) : null,
                        MaxRev = requiredFwRev.Attribute("Max") is not null ? new Version(requiredFwRev.Attribute("Max").Value) : null
                    };

                    condition.RequiredFwRevList.Add(fwRevCond);
                }
            }

            if(condElem.Element("RequiredSetting") is not null)
            {
                condition.RequiredSettingList = new();
                List<XElement> requiredSettingList = condElem.Elements("RequiredSetting").ToList();

                foreach(var requiredSetting in requiredSettingList)
                {
                    // Value, Min and Max stay strings here. They are converted with the named
                    // parameter's own conversion only when the condition is evaluated.
                    RequiredSetting setting = new()
                    {
                        ParamId = requiredSetting.Attribute("Param").Value,
                        ExactValue = requiredSetting.Attribute("Value")?.Value,
                        MinValue = requiredSetting.Attribute("Min")?.Value,
                        MaxValue = requiredSetting.Attribute("Max")?.Value
                    };

                    condition.RequiredSettingList.Add(setting);
                }
            }

            if(condElem.Element("Condition") is not null)
            {
                condition.SubConditionList = new();
                List<XElement> subConditionElemList = condElem.Elements("Condition").ToList();

                foreach(var subCondElem in subConditionElemList)
                {
                    condition.SubConditionList.Add(GetConditionFromXml(subCondElem));
                }
            }

            return condition;
        }

        /// <summary>
        /// Matches by substring and case. "ReadWrite" gives Read and Write, "read" gives None, and
        /// text containing none of the three words gives None.
        /// </summary>
        private ParamAccess ParseAccessRight(string sAccess)
        {
            ParamAccess right = ParamAccess.None;
            
            if(sAccess.Contains("Read"))
                right |= ParamAccess.Read;
            if(sAccess.Contains("Write"))
                right |= ParamAccess.Write;
            if(sAccess.Contains("Execute"))
                right |= ParamAccess.Execute;

            return right;
        }

        /// <summary>
        /// Walks every parameter in list order. For each item, a missing If counts as met and a
        /// missing IfNot as not met, so an item is available only when its If is met and its IfNot
        /// is not.
        /// </summary>
        private void EvaluateAllConditions()
        {
            foreach(var param in ParamList)
            {
                // Reevalutate "Avaliable" of each parameter.
                bool determine_if = param.IfCond?.IsSatisfied(FirmwareRev, ParamList) ?? true;
                bool determine_if_not = !(param.IfNotCond?.IsSatisfied(FirmwareRev, ParamList) == true);
                // Written on every pass, unlike the sub-lists below, which act only when something
                // flipped.
                param.Available = determine_if && determine_if_not;
                
                bool enumChanged = false;
                param.UnConditionalEnumList?.ForEach(paramEnum =>
                {
                    bool determine_enum_if = paramEnum.IfCond?.IsSatisfied(FirmwareRev, ParamList) ?? true;
                    bool determine_enum_if_not = !(paramEnum.IfNotCond?.IsSatisfied(FirmwareRev, ParamList) == true);
                    bool enumAvailable = determine_enum_if && determine_enum_if_not;
                    if(paramEnum.Available != enumAvailable)
                    {
                        paramEnum.Available = enumAvailable;
                        enumChanged = true;
                    }
                });

                // Update enum list visible to user if needed.
                if(enumChanged)
                {
                    param.EnumList = null;
                    param.EnumList = param.UnConditionalEnumList.Where(enumItem => enumItem.Available).ToList();
                }

                // Reevaluate conditions of "Converter" clause.
                bool converterChanged = false;
                param.ConverterList?.ForEach(converter =>
                {
                    bool determine_if = converter.IfCond?.IsSatisfied(FirmwareRev, ParamList) ?? true;
                    bool determine_if_not = !(converter.IfNotCond?.IsSatisfied(FirmwareRev, ParamList) == true);
                    bool converterAvaliable = determine_if && determine_if_not;
                    if(converter.IsEnabled != converterAvaliable)
                    {
                        converter.IsEnabled = converterAvaliable;
                        converterChanged = true;
                    }
                });

                // Update the edited value of this parameter if converter status changed.
                if(converterChanged)
                {
                    param.RefreshParsedValue();
                }

                // Reevaluate conditions of "ExtraInfo" clause.
                bool extraInfoChanged = false;

                param.ExtraInfoList?.ForEach(extraInfo =>
                {
                    bool determine_if = extraInfo.IfCond?.IsSatisfied(FirmwareRev, ParamList) ?? true;
                    bool determine_if_not = !(extraInfo.IfNotCond?.IsSatisfied(FirmwareRev, ParamList) == true);
                    bool extraInfoAvaliable = determine_if && determine_if_not;
                    if(extraInfo.Available != extraInfoAvaliable)
                    {
                        extraInfo.Available = extraInfoAvaliable;
                        extraInfoChanged = true;
                    }
                });

                if(extraInfoChanged)
                {
                    // Refresh the following extra info.
                    param.RefreshExtraInfo();
                }
                
                // Reevaluate conditions of "Range" clause.
                bool rangeChanged = false;
                param.RangeList?.ForEach(range =>
                {
                    bool determine_if = range.IfCond?.IsSatisfied(FirmwareRev, ParamList) ?? true;
                    bool determine_if_not = !(range.IfNotCond?.IsSatisfied(FirmwareRev, ParamList) == true);
                    
                    bool rangeAvaliable = determine_if && determine_if_not;

                    if(range.Available != rangeAvaliable)
                    {
                        range.Available = rangeAvaliable;
                        rangeChanged = true;
                    }
                });

                if(rangeChanged)
                {
                    // Reassigning the same text runs the ParsedValue setter again, now with the
                    // new set of available ranges.
                    string val = param.ParsedValue;
                    param.ParsedValue = val;
                }
            }
        }

        /// <summary>
        /// Returns null when no indexed file has both ids, or when building the model throws. When
        /// several files match, the first in directory enumeration order wins.
        /// </summary>
        public static DeviceParams Load(int fwProjectId, int fwVariantId)
        {
            string fdfFile = _fdfList.Where(item => item.FwProjectId == fwProjectId && item.FwVariantId == fwVariantId)?.FirstOrDefault()?.FilePath;
            if(fdfFile is not null)
            {
                try
                {
                    DeviceParams deviceParams = new(fdfFile);
                    return deviceParams;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }
    }
}
