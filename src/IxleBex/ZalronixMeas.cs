using System.ComponentModel;

namespace IxleBex
{
    class ZalronixMeas : GalaSoft.MvvmLight.ViewModelBase
    {
        double? _zalronixLambda;
        ZalronixErrorCode? _errorCode;

        public double? ZalronixLambda
        {
            get => _zalronixLambda;
            set => Set(ref _zalronixLambda, value, false);
        }

        public ZalronixErrorCode? ErrorCode
        {
            get => _errorCode;
            set => Set(ref _errorCode, value, false);
        }
        
        /// <summary>
        /// Null without an error code. Otherwise it gives the first attribute's description, or the
        /// member name (the number, for a code with no member) when there are no attributes.
        /// </summary>
        public string ErrorDesc
        {
            get
            {
                if (ErrorCode == null)
                    return null;

                // A boxed nullable with a value is the enum itself, so this gets the enum type.
                System.Reflection.FieldInfo fi = ErrorCode.GetType().GetField(ErrorCode.ToString());

                var attributes = fi?.GetCustomAttributes(false);

                return (attributes?.Length > 0) ? (attributes[0] as DescriptionAttribute).Description : ErrorCode.ToString();
            }
        }
    }
}
