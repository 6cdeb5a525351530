/*
 * Tries to read a boxed value as a 64-bit signed integer without throwing. Only integral types,
 * bool and char are accepted, and they go through Convert.ToInt64. Null, floating-point, decimal,
 * string and failed conversions all give false with 0 as the output.
 */
using System;

namespace NORSANEX.Manifests
{
    public static class ObjectExtensions
    {
        public static bool TryGetInt64(this object trialObject, out Int64 integer)
        {
            if (trialObject == null)
            {
                integer = 0;
                return false;
            }

            Type typeOfObject = trialObject.GetType();
            System.TypeCode typeCode = Type.GetTypeCode(Nullable.GetUnderlyingType(typeOfObject) ?? typeOfObject);
            switch (typeCode)
            {
                // Boolean and Char are accepted too: true converts to 1 and 'A' converts to 65.
                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    // A UInt64 above Int64.MaxValue makes Convert.ToInt64 throw OverflowException,
                    // which is swallowed here, so control falls through to the false result.
                    try
                    {
                        integer = Convert.ToInt64(trialObject);
                        return true;
                    }
                    catch
                    {
                    }

                    break;
            }

            integer = 0;
            return false;
        }

    }

}
