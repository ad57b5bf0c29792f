namespace IxleBex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text;
    using GalaSoft.MvvmLight;

    /// <summary>
    ///     A class return parameter options and value
    /// </summary>
    internal class Parameter : ObservableObject
    {
        /// <summary>
        /// Holds one device setting: its stored bytes plus the format data used to show them as
        /// text and to turn edited text back into bytes.
        /// </summary>
        public delegate void EventParamChangedHandler(Parameter param);

        /// <summary>
        ///     The raw value
        /// </summary>
        private byte[] _rawValue;

        /// <summary>
        ///     Event handle parameter changed for external use
        /// </summary>
        public event EventParamChangedHandler EventParamChanged;

        /// <summary>
        ///     Invoke parameter changed event
        /// </summary>
        private void OnParamChanged()
        {
            EventParamChanged?.Invoke(this);
        }

        /// <summary>
        ///     Gets or sets raw value
        /// </summary>
        /// <value> The raw value. </value>
        public byte[] RawValue
        {
            get => _rawValue;

            set
            {
                // Every assignment raises all notifications and EventParamChanged, even when the
                // bytes are equal. ParsedValue and EnumIndex are computed from RawValue, so they
                // must be refreshed with it.
                _rawValue = value;
                RaisePropertyChanged("RawValue");
                RaisePropertyChanged("ParsedValue");
                RaisePropertyChanged("EnumIndex");

                // Parameter changed
                OnParamChanged();
            }
        }

        /// <summary>
        ///     Gets or sets parsed value
        /// </summary>
        /// <value> The parsed value. </value>
        public string ParsedValue
        {
            get
            {
                try
                {
                    return GetValueStrFromRaw(RawValue);
                }
                catch
                {
                    // Any conversion error is shown as an empty string rather than thrown into the
                    // binding. A null RawValue yields null instead.
                    return "";
                }
            }

            set
            {
                try
                {
                    // Set value to raw
                    var raw = GetRawFromValueStr(value);

                    // Has another value
                    if (RawValue == null || !raw.SequenceEqual(RawValue))
                    {
                        // Dirty is set before RawValue, so EventParamChanged handlers already see
                        // the setting marked as changed.
                        Dirty = true;
                        RawValue = raw;
                    }
                }
                catch
                {
                    // Error when convert value in textbox
                }
            }
        }

        /// <summary>
        ///     Gets or sets Enum list
        /// </summary>
        /// <value> A list of enums. </value>
        public List<ParamEnum> EnumList
        {
            get => _enumList;

            set
            {
                // Set returns true only when the list reference changes, and the selected index
                // depends on the list.
                if (Set(ref _enumList, value))
                    RaisePropertyChanged("EnumIndex");
            }
        }

        /// <summary>
        ///     Gets or sets the index of the enum
        /// </summary>
        /// <value> The index of the enum. </value>
        public int EnumIndex
        {
            get
            {
                try
                {
                    if (UiDataType == "ENUM" && RawValue != null)
                    {
                        ulong valueNum;
                        // Lengths other than 1, 2 or 4 read 8 bytes. Fewer than 8 bytes makes
                        // BitConverter throw, and the getter then returns -1.
                        if (RawValue.Length == 1)
                        {
                            valueNum = RawValue[0];
                        }
                        else if (RawValue.Length == 2)
                        {
                            valueNum = BitConverter.ToUInt16(RawValue, 0);
                        }
                        else if (RawValue.Length == 4)
                        {
                            valueNum = BitConverter.ToUInt32(RawValue, 0);
                        }
                        else
                        {
                            valueNum = BitConverter.ToUInt64(RawValue, 0);
                        }

                        // The raw number is divided by Scale and truncated by the uint cast before
                        // matching the enum values. For example, with Scale 10, raw 30 matches
                        // enum value 3, and so does raw 35. An unmatched value gives a null item,
                        // and IndexOf(null) is -1 unless the list holds a null.
                        var selectedEnum = EnumList.Where(enumItem => enumItem.Value == (uint) (valueNum / Scale))
                                                   .FirstOrDefault();
                        return EnumList.IndexOf(selectedEnum);
                    }
                }
                catch
                {
                }

                return -1;
            }

            set
            {
                try
                {
                    if (UiDataType == "ENUM")
                    {
                        // Set value to raw
                        var raw = GetRawFromValueStr(EnumList[value].Value.ToString());

                        // Has another value
                        if (RawValue == null || !raw.SequenceEqual(RawValue))
                        {
                            Dirty = true;
                            RawValue = raw;
                        }
                    }
                }
                catch
                {
                    // Error when convert value in textbox
                }
            }
        }

        /// <summary>
        ///     Get the note from ExtraInfoList
        /// </summary>
        /// <value> The note. </value>
        public string Note => ExtraInfoList?.Where(info => info.Available && info.Type == ParamExtraInfo.InfoType.Note)
                                           .FirstOrDefault()?.Text;

        /// <summary>
        ///     Get the unit from ExtraInfoList
        /// </summary>
        /// <value> The unit. </value>
        public string Unit => ExtraInfoList?.Where(info => info.Available && info.Type == ParamExtraInfo.InfoType.Unit)
                                           .FirstOrDefault()?.Text;

        /// <summary>
        ///     Gets or sets the access can write
        /// </summary>
        /// <value> The access can write. </value>
        public bool CanWrite
        {
            get => _canWrite;
            set => Set(ref _canWrite, value);
        }

        /// <summary>
        ///     Gets or sets the access can read
        /// </summary>
        /// <value> The access can read. </value>
        public bool CanRead
        {
            get => _canRead;
            set => Set(ref _canRead, value);
        }

        /// <summary>
        ///     Gets or sets the access can Execute
        /// </summary>
        /// <value> The access can Execute. </value>
        public bool CanExecute
        {
            get => _canExecute;
            set => Set(ref _canExecute, value);
        }

        /// <summary>
        ///     Gets or sets the is available
        /// </summary>
        /// <value> The is available. </value>
        public bool Available
        {
            get => _available;
            set => Set(ref _available, value);
        }

        /// <summary>
        ///     Gets or sets the can reset factory value
        /// </summary>
        /// <value> The can reset factory. </value>
        public bool CanResetFactory
        {
            get => _canResetFactory;
            set => Set(ref _canResetFactory, value);
        }

        /// <summary>
        ///     Gets or sets the is dirty
        /// </summary>
        /// <value> The is dirty. </value>
        public bool Dirty
        {
            get => _dirty;
            set => Set(ref _dirty, value);
        }

        /// <summary>
        ///     Gets the parameter feature group
        /// </summary>
        /// <value> The feature. </value>
        public string Feature { get; set; } = "Miscellaneous settings";

        /// <summary>
        ///     Gets the parameter ID
        /// </summary>
        /// <value> The identifier. </value>
        public string Id { get; set; }

        /// <summary>
        ///     Gets the parameter Puc
        /// </summary>
        /// <value> The puc. </value>
        public int Puc { get; set; } = -1;

        /// <summary>
        ///     Gets the parameter Factory Puc
        /// </summary>
        /// <value> The factory puc. </value>
        public int FactoryPuc { get; set; } = -1;

        /// <summary>
        ///     Gets the parameter text
        /// </summary>
        /// <value> The text. </value>
        public string Text { get; set; }

        /// <summary>
        ///     Gets the parameter description
        /// </summary>
        /// <value> The description. </value>
        public string Description { get; set; }

        /// <summary>
        ///     Gets the parameter UI data type
        /// </summary>
        /// <value> The type of the user interface data. </value>
        public string UiDataType { get; set; }

        /// <summary>
        ///     Gets the parameter raw data type
        /// </summary>
        /// <value> The type of the raw data. </value>
        public string RawDataType { get; set; } = "UINT8";

        /// <summary>
        ///     Gets or sets the scale
        /// </summary>
        /// <value> The scale. </value>
        public double Scale { get; set; } = 1;

        /// <summary>
        ///     Gets the parameter available if
        /// </summary>
        /// <value> The if condition. </value>
        public Condition IfCond { get; set; }

        /// <summary>
        ///     Gets the parameter available if not
        /// </summary>
        /// <value> The if not condition. </value>
        public Condition IfNotCond { get; set; }

        /// <summary>
        ///     Gets the parameter value ranges
        /// </summary>
        /// <value> A list of range values. </value>
        public List<ParamValueRange> RangeList { get; set; }

        /// <summary>
        ///     Gets the parameter value from enum list
        /// </summary>
        /// <value> A list of the un conditional enums. </value>
        public List<ParamEnum> UnConditionalEnumList { get; set; }

        /// <summary>
        ///     Gets the parameter value from converter
        /// </summary>
        /// <value> The converter list. </value>
        public List<ParamConverter> ConverterList { get; set; }

        /// <summary>
        ///     Gets the parameter extra info
        /// </summary>
        /// <value> A list of extra infoes. </value>
        public List<ParamExtraInfo> ExtraInfoList { get; set; }

        /// <summary>
        /// Every role starts with read, write and execute access.
        /// </summary>
        public ParamAccess OperatorAccess { get; set; } = ParamAccess.Read | ParamAccess.Write | ParamAccess.Execute;

        public ParamAccess TechnicianAccess { get; set; } = ParamAccess.Read | ParamAccess.Write | ParamAccess.Execute;

        public ParamAccess AdminAccess { get; set; } = ParamAccess.Read | ParamAccess.Write | ParamAccess.Execute;

        public byte[] Default { get; set; }

        /// <summary>
        ///     Gets the enum value list
        /// </summary>
        /// <value> A list of enums. </value>
        private List<ParamEnum> _enumList;

        /// <summary>
        ///     Gets the access can write
        /// </summary>
        /// <value> The can write. </value>
        private bool _canWrite;

        /// <summary>
        ///     Gets the access can read
        /// </summary>
        /// <value> The can read. </value>
        private bool _canRead;

        /// <summary>
        ///     Gets the access can Execute
        /// </summary>
        /// <value> The can Execute. </value>
        private bool _canExecute;

        /// <summary>
        /// A setting counts as available until told otherwise.
        /// </summary>
        private bool _available = true;

        /// <summary>
        ///     Gets the can reset factory value
        /// </summary>
        /// <value> The can reset factory. </value>
        private bool _canResetFactory;

        /// <summary>
        ///     Gets the set dirty
        /// </summary>
        /// <value> The is dirty. </value>
        private bool _dirty;

        /// <summary>
        ///     Refreshes the parsed value
        /// </summary>
        public void RefreshParsedValue()
        {
            RaisePropertyChanged("ParsedValue");
        }

        /// <summary>
        ///     Refreshes the extra information
        /// </summary>
        public void RefreshExtraInfo()
        {
            RaisePropertyChanged("Note");
            RaisePropertyChanged("Unit");
        }

        /// <summary>
        ///     Gets the value string from raw described by raw
        /// </summary>
        /// <exception cref="GenericExc"> Invalid raw data type. </exception>
        /// <exception cref="GenericExc"> Invalid UI data type. </exception>
        /// <param name="raw"> The raw. </param>
        /// <returns> </returns>
        public string GetValueStrFromRaw(byte[] raw, bool isValueScaled = true)
        {
            var retValue  = string.Empty;
            var rawLength = 0;

            if (raw == null)
            {
                return null;
            }

            if (RawDataType.StartsWith("ARRAY"))
            {
                if (RawDataType == "ARRAY")
                {
                    rawLength = raw.Length;
                }
                else
                {
                    // The suffix after "ARRAY" is the declared byte count, for example "ARRAY6"
                    // gives 6. It must parse as a byte and is cut down to the bytes actually
                    // present.
                    rawLength = byte.Parse(RawDataType.Substring(5));
                    rawLength = rawLength > raw.Length ? raw.Length : rawLength;
                }

                if (UiDataType == "VERSION" || UiDataType == "IPADDRESS")
                {
                    var sbValue = new StringBuilder();

                    for (var index = 0; index < rawLength; index++)
                    {
                        sbValue.Append(raw[index]);

                        if (index < rawLength - 1)
                        {
                            sbValue.Append(".");
                        }
                    }

                    retValue = sbValue.ToString();
                }
                else
                {
                    // Each byte is written as two hex digits and joined with dashes, so {0x0A,
                    // 0xFF} becomes "0A-FF". An empty array makes the last index -1 and throws.
                    var sbValue = new StringBuilder();

                    for (var index = 0; index < rawLength - 1; index++)
                    {
                        sbValue.Append(raw[index].ToString("X2") + "-");
                    }

                    sbValue.Append(raw[rawLength - 1].ToString("X2"));

                    retValue = sbValue.ToString();
                }
            }
            else if (RawDataType == "DATETIME")
            {
                // The value is a UInt32 count of seconds since 1970-01-01, with no time zone
                // adjustment. For example, 86400 shows as 1970-Jan-02 00:00:00. The month name
                // follows the current culture.
                var dt = new DateTime(1970, 1, 1, 0, 0, 0);
                dt      = dt.AddSeconds(BitConverter.ToUInt32(raw, 0));
                retValue = dt.ToString("yyyy-MMM-dd HH:mm:ss");
            }
            else if (RawDataType == "STRING")
            {
                // Trailing NUL padding is removed from the text.
                retValue = Encoding.UTF8.GetString(raw)
                                   .TrimEnd('\0');
            }

            // FLOAT or DOUBLE
            else if (RawDataType == "FLOAT" || RawDataType == "DOUBLE")
            {
                // Convert raw value
                var convertedValue = RawDataType == "FLOAT" ? BitConverter.ToSingle(raw, 0) : BitConverter.ToDouble(raw, 0);

                // Convert scale
                if (isValueScaled)
                {
                    convertedValue /= Scale;
                }

                // Convert value
                var converter = ConverterList?.Where(c => c.IsEnabled)
                                              .FirstOrDefault();

                if (converter != null)
                {
                    // A null converter result throws here, so the displayed value becomes empty.
                    convertedValue = converter.Convert(convertedValue)
                                              .Value;
                }


                // Round when possible
                for (var round = 1; round < 5; round++)
                {
                    var roundedNum = Math.Round(convertedValue, round);

                    if (Math.Abs(roundedNum - convertedValue) < 0.001 * Math.Abs(convertedValue))
                    {
                        convertedValue = roundedNum;
                        break;
                    }
                }

                retValue = convertedValue.ToString(CultureInfo.InvariantCulture);
            }

            // Other raw type
            else
            {
                long rawNum;

                switch (RawDataType)
                {
                    case "UINT8":
                        rawLength = sizeof(byte);
                        rawNum = raw[0];
                        break;
                    case "INT8":
                        rawLength = sizeof(sbyte);
                        rawNum = (sbyte) raw[0];
                        break;
                    case "UINT16":
                        rawLength = sizeof(UInt16);
                        rawNum = BitConverter.ToUInt16(raw, 0);
                        break;
                    case "INT16":
                        rawLength = sizeof(Int16);
                        rawNum = BitConverter.ToInt16(raw, 0);
                        break;
                    case "UINT32":
                        rawLength = sizeof(UInt32);
                        rawNum = BitConverter.ToUInt32(raw, 0);
                        break;
                    case "INT32":
                        rawLength = sizeof(Int32);
                        rawNum = BitConverter.ToInt32(raw, 0);
                        break;
                    case "UINT64":
                        rawLength = sizeof(UInt64);
                        rawNum = (long) BitConverter.ToUInt64(raw, 0);
                        break;
                    case "INT64":
                        rawLength = sizeof(Int64);
                        rawNum = BitConverter.ToInt64(raw, 0);
                        break;
                    default:
                        throw new GenericExc("Invalid raw data type");
                }

                // Convert raw value to double for later calculate
                var convertedValue = (double) rawNum;

                // Convert scale
                if (isValueScaled)
                {
                    convertedValue /= Scale;
                }

                // Convert value
                var converter = ConverterList?.Where(c => c.IsEnabled)
                                              .FirstOrDefault();
                if (converter != null)
                {
                    // A null converter result becomes 0 here.
                    convertedValue = converter.Convert(convertedValue)
                                              .GetValueOrDefault();
                }

                // Convert to ui type value
                if (UiDataType == null || UiDataType == RawDataType)
                {
                    // Without a separate UI type, the value is shown as a whole number.
                    retValue = Math.Round(convertedValue, 0)
                                   .ToString(CultureInfo.InvariantCulture);
                }
                else if (UiDataType == "FLOAT" || UiDataType == "DOUBLE")
                {
                    if (isValueScaled)
                    {
                        // The number of decimals follows the size of Scale. Scale 100 gives 2,
                        // Scale 50 gives ceil(1.699) = 2, and Scale 1 gives 0. Scale must be at
                        // least 1 here, since a negative digit count makes Math.Round throw.
                        var maximumRound = (int) Math.Ceiling(Math.Log10(Math.Abs(Scale)));
                        retValue = Math.Round(convertedValue, maximumRound)
                                       .ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        retValue = Math.Round(convertedValue, 0)
                                       .ToString(CultureInfo.InvariantCulture);
                    }
                }
                else if (UiDataType == "BOOL")
                {
                    // Any value that rounds to nonzero shows as "1".
                    retValue = (int) Math.Round(convertedValue) == 0 ? "0" : "1";
                }
                else if (UiDataType == "HEX")
                {
                    // The hex width follows the stored size. The output has no leading zeros, so
                    // 10 shows as "A".
                    if (rawLength == 1)
                    {
                        retValue = ((byte) Math.Round(convertedValue)).ToString("X");
                    }
                    else if (rawLength == 2)
                    {
                        retValue = ((ushort) Math.Round(convertedValue)).ToString("X");
                    }
                    else if (rawLength == 4)
                    {
                        var valueNum = (uint) Math.Round(convertedValue);
                        retValue = valueNum.ToString("X");
                    }
                    else
                    {
                        var valueNum = (ulong) Math.Round(convertedValue);
                        retValue = valueNum.ToString("X");
                    }
                }
                else if (UiDataType == "ENUM")
                {
                    // A value with no matching enum entry throws on .Text, and the displayed value
                    // becomes empty.
                    retValue = EnumList.Where(enumItem => enumItem.Value == (uint) Math.Round(convertedValue))
                                       .FirstOrDefault().Text;
                }
                else
                {
                    throw new GenericExc("Invalid UI data type");
                }
            }

            return retValue;
        }

        /// <summary>
        ///     Gets the value num from raw described by raw
        /// </summary>
        /// <exception cref="GenericExc"> Invalid raw data type. </exception>
        /// <param name="raw"> The raw. </param>
        /// <returns> </returns>
        public double GetValueNumFromRaw(byte[] raw)
        {
            double retVal;

            if (RawDataType.StartsWith("ARRAY"))
            {
                retVal = 0;
            }
            else if (RawDataType == "DATETIME")
            {
                retVal = BitConverter.ToUInt32(raw, 0);
            }
            else if (RawDataType == "STRING")
            {
                retVal = 0;
            }
            else if (RawDataType == "FLOAT")
            {
                retVal = BitConverter.ToSingle(raw, 0);
            }
            else if (RawDataType == "DOUBLE")
            {
                retVal = BitConverter.ToDouble(raw, 0);
            }
            else
            {
                switch (RawDataType)
                {
                    case "UINT8":
                        retVal = raw[0];
                        break;
                    case "INT8":
                        retVal = (sbyte) raw[0];
                        break;
                    case "UINT16":
                        retVal = BitConverter.ToUInt16(raw, 0);
                        break;
                    case "INT16":
                        retVal = BitConverter.ToInt16(raw, 0);
                        break;
                    case "UINT32":
                        retVal = BitConverter.ToUInt32(raw, 0);
                        break;
                    case "INT32":
                        retVal = BitConverter.ToInt32(raw, 0);
                        break;
                    case "UINT64":
                        retVal = (long) BitConverter.ToUInt64(raw, 0);
                        break;
                    case "INT64":
                        retVal = BitConverter.ToInt64(raw, 0);
                        break;
                    default:
                        throw new GenericExc("Invalid raw data type");
                }
            }

            return retVal;
        }

        /// <summary>
        ///     Gets the raw from value string described by value string
        /// </summary>
        /// <exception cref="GenericExc"> Value is out of range. </exception>
        /// <exception cref="GenericExc"> Invalid raw data type. </exception>
        /// <param name="sValue"> The value string. </param>
        /// <returns> </returns>
        public byte[] GetRawFromValueStr(string sValue, bool isValueScaled = false)
        {
            byte[] retValue = null;

            if (RawDataType.StartsWith("ARRAY"))
            {
                if (UiDataType == "VERSION")
                {
                    // Each version part is cast to a byte, so "1.2.3" gives {1, 2, 3}. Parts that
                    // are not given are -1 in Version and are left out.
                    var version = new Version(sValue);

                    if (version.Revision != -1)
                    {
                        retValue = new byte[] {(byte) version.Major, (byte) version.Minor, (byte) version.Build, (byte) version.Revision};
                    }
                    else if (version.Build != -1)
                    {
                        retValue = new byte[] {(byte) version.Major, (byte) version.Minor, (byte) version.Build};
                    }
                    else if (version.Minor != -1)
                    {
                        retValue = new byte[] {(byte) version.Major, (byte) version.Minor};
                    }
                    else
                    {
                        retValue = new[] {(byte) version.Major};
                    }

                    // A fixed-size array is zero-padded or cut to its size, capped at 4. For
                    // example, "1.2" with "ARRAY4" gives {1, 2, 0, 0}.
                    if (RawDataType != "ARRAY")
                    {
                        var length = byte.Parse(RawDataType.Substring(5));
                        length = length > 4 ? (byte) 4 : length;

                        var rawTemp = new byte[length];
                        Array.Copy(retValue, rawTemp, Math.Min(rawTemp.Length, retValue.Length));
                        retValue = rawTemp;
                    }
                }
                else if (UiDataType == "IPADDRESS")
                {
                    // IPv4 addresses give 4 bytes and IPv6 addresses give 16. No fit to a declared
                    // ARRAY size happens here.
                    var ipAddress = IPAddress.Parse(sValue);
                    retValue = ipAddress.GetAddressBytes();
                }
                else if (RawDataType == "ARRAY")
                {
                    retValue = ParseArrayString(sValue);
                }
                else
                {
                    // The parsed bytes are zero-padded or cut to the declared length. For example,
                    // "0A-0B" with "ARRAY3" gives {0x0A, 0x0B, 0x00}.
                    var rawLength = byte.Parse(RawDataType.Substring(5));
                    retValue = new byte[rawLength];

                    var rawTemp = ParseArrayString(sValue);
                    Array.Copy(rawTemp, 0, retValue, 0, Math.Min(retValue.Length, rawTemp.Length));
                }
            }
            else if (RawDataType == "DATETIME")
            {
                // This is the inverse of the DATETIME read: seconds since 1970 stored as a UInt32,
                // with no time zone adjustment.
                retValue = BitConverter.GetBytes((uint) (DateTime.Parse(sValue) - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
            }
            else if (RawDataType == "STRING")
            {
                // One extra zero byte ends the string. For example, "AB" gives {0x41, 0x42, 0x00}.
                // ASCII encoding gives one byte per char, so the copy length matches.
                retValue = new byte[sValue.Length + 1];
                Array.Copy(Encoding.ASCII.GetBytes(sValue), 0, retValue, 0, sValue.Length);
            }

            // FLOAT or DOUBLE
            else if (RawDataType == "FLOAT" || RawDataType == "DOUBLE")
            {
                // Parse string of value to double for later processing
                double value;

                value = double.Parse(sValue, CultureInfo.InvariantCulture);

                // Convert value
                var converter = ConverterList?.Where(c => c.IsEnabled)
                                              .FirstOrDefault();
                // The converter is undone before scaling. This is the reverse of the read path,
                // which scales first and converts after, so a value survives a round trip. With
                // Scale 10 and no converter, 2.5 is stored as 25.
                if (converter != null)
                {
                    value = converter.ConvertBack(value)
                                     .GetValueOrDefault();
                }

                // Convert scale
                if (!isValueScaled)
                {
                    value *= Scale;
                }

                // Check rang
                if ((RangeList == null || RangeList.Count <= 0 ||
                     RangeList.Where(r => r.Available && (r.Min == null || value >= r.Min) && (r.Max == null || value <= r.Max)).FirstOrDefault() !=
                     null) == false)
                {
                    var valueRange = RangeList.Where(r => r.Available).ToList();
                    if (valueRange.Count == 1)
                    {
                        if (valueRange[0].Min != null && value < valueRange[0].Min)
                        {
                            value = (double) valueRange[0].Min.Value;
                        }
                        else if (valueRange[0].Max != null && value > valueRange[0].Max)
                        {
                            value = (double) valueRange[0].Max.Value;
                        }
                    }
                    else
                    {
                        throw new GenericExc("Value is out of range");
                    }
                }

                // Convert to raw value
                if (RawDataType == "FLOAT")
                {
                    retValue = BitConverter.GetBytes((float) value);
                }
                else
                {
                    retValue = BitConverter.GetBytes(value);
                }
            }

            // Other raw type
            else
            {
                // Parse string of value to ulong for later processing
                double value;

                if (UiDataType == "FLOAT" || UiDataType == "DOUBLE")
                {
                    value = double.Parse(sValue, CultureInfo.InvariantCulture);
                }
                else if (UiDataType == "HEX")
                {
                    value = Convert.ToUInt64(sValue, 16);
                }
                else
                {
                    // Only a lowercase "0x" prefix switches plain numeric input to hex.
                    value = sValue.StartsWith("0x")
                                ? Convert.ToUInt64(sValue, 16)
                                : double.Parse(sValue, CultureInfo.InvariantCulture);
                }

                // Convert value
                var converter = ConverterList?.Where(c => c.IsEnabled)
                                              .FirstOrDefault();
                if (converter != null)
                {
                    value = converter.ConvertBack(value)
                                     .GetValueOrDefault();
                }

                // Convert scale
                if (!isValueScaled)
                {
                    // Rounding after scaling keeps integer storage exact. For example, 2.35 * 100
                    // is slightly below 235 in double arithmetic, and rounding restores 235.
                    value = Math.Round(value * Scale);
                }

                // Check rang
                if ((RangeList == null || RangeList.Count <= 0 ||
                     RangeList.Where(r => r.Available && (r.Min == null || value >= r.Min) && (r.Max == null || value <= r.Max)).FirstOrDefault() !=
                     null) == false)
                {
                    var valueRange = RangeList.Where(r => r.Available).ToList();

                    if (valueRange.Count == 1)
                    {
                        if (valueRange[0].Min != null && value < valueRange[0].Min)
                        {
                            value = valueRange[0].Min.Value;
                        }
                        else if (valueRange[0].Max != null && value > valueRange[0].Max)
                        {
                            value = valueRange[0].Max.Value;
                        }
                    }
                    else
                    {
                        throw new GenericExc("Value is out of range");
                    }
                }

                // Convert to raw value
                switch (RawDataType)
                {
                    case "UINT8":
                    case "INT8":
                        retValue = new[] {(byte) (long) value};
                        break;
                    case "UINT16":
                    case "INT16":
                        retValue = BitConverter.GetBytes((ushort) (long) value);
                        break;
                    case "UINT32":
                    case "INT32":
                        retValue = BitConverter.GetBytes((uint) (long) value);
                        break;
                    case "UINT64":
                    case "INT64":
                        retValue = BitConverter.GetBytes(value < 0 ? (ulong) (long) value : (ulong) value);
                        break;
                    default:
                        throw new GenericExc("Invalid raw data type");
                }
            }

            return retValue;
        }

        /// <summary>
        ///     Sets the parse array string and returns the value
        /// </summary>
        /// <param name="sArray"> The array. </param>
        /// <returns> The value. </returns>
        private byte[] ParseArrayString(string sArray)
        {
            var sb = new StringBuilder();

            // Separators - . space and : are dropped. For example, "0a-1b" becomes "0A1B", which
            // gives {0x0A, 0x1B}.
            sArray = sArray.ToUpper(CultureInfo.InvariantCulture);

            // Remove unnecessary characters and caculate the max buffer size
            for (var charIndex = 0; charIndex < sArray.Length; charIndex++)
            {
                if (sArray[charIndex] != '-' && sArray[charIndex] != '.' && sArray[charIndex] != ' ' && sArray[charIndex] != ':')
                {
                    // && binds tighter than ||, so any character outside 0-9 and A-F becomes '0'.
                    // Input was upper-cased first, so a-f also count as hex digits.
                    sb.Append(sArray[charIndex] < '0' || sArray[charIndex] > '9' && sArray[charIndex] < 'A' || sArray[charIndex] > 'F'
                                  ? '0'
                                  : sArray[charIndex]);
                }
            }

            // An odd digit count gets a trailing '0'. For example, "ABC" becomes "ABC0", which
            // gives {0xAB, 0xC0}.
            if (sb.Length % 2 != 0)
            {
                sb.Append("0");
            }

            var raw = new byte[sb.Length / 2];

            for (var byteIndex = 0; byteIndex < raw.Length; byteIndex++)
            {
                // Every character left is a hex digit and each slice has two characters, so this
                // parse does not fail.
                byte.TryParse(sb.ToString().Substring(byteIndex * 2, 2), NumberStyles.AllowHexSpecifier, null, out raw[byteIndex]);
            }

            return raw;
        }
    }
}
