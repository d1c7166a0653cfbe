/*
 * Converts TWAIN capability values in both directions between native objects and the
 * CapabilityValue transfer DTO. ToDto chooses a Kind from the value's runtime type. FromDto
 * reverses that, using the type from GetExpectedType (the T of the matching ICapability property)
 * to shape numbers, enums, ranges and arrays. ParseName turns a capability name into a TwCap.
 * Every numeric and text conversion uses the invariant culture.
 */
using System;
using System.Globalization;
using System.Reflection;

using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Host {
    internal static class CapabilityValueMapper {

        /// <summary>
        /// The match is case-insensitive, and Enum.TryParse also accepts a numeric string. Any
        /// other input becomes an ArgumentException that quotes the name.
        /// </summary>
        public static TwCap ParseName(string name) {
            TwCap capability;
            if(!Enum.TryParse(name, ignoreCase: true, out capability)) {
                throw new ArgumentException("Unknown TWAIN capability '"+name+"'.", nameof(name));
            }
            return capability;
        }

        /// <summary>
        /// Determines the generic type <c>T</c> of <see cref="ICapability{T}"/>/<see cref="ICapability2{T}"/>
        /// for a capability by name.
        /// </summary>
        public static Type GetExpectedType(Velvavel.Twain.TwainCapabilities capabilities, string name) {
            // Unlike ParseName, this lookup uses the exact, case-sensitive public property name on
            // the type.
            var property=typeof(Velvavel.Twain.TwainCapabilities).GetProperty(name,
                BindingFlags.Instance | BindingFlags.Public);
            // A null result means no expected type is known, and FromDto then falls back to its
            // default shapes.
            if(property==null) {
                return null;
            }

            Type propertyType=property.PropertyType;
            if(!propertyType.IsGenericType) {
                return null;
            }

            Type definition=propertyType.GetGenericTypeDefinition();
            if(definition!=typeof(ICapability<>) && definition!=typeof(ICapability2<>)) {
                return null;
            }

            // For example, a property typed ICapability<float> yields typeof(float).
            return propertyType.GetGenericArguments()[0];
        }

        /// <summary>
        /// The tests run in order and the first match wins. Range and Enumeration are checked
        /// before the general Array case. Anything left unmatched becomes Text through
        /// Convert.ToString.
        /// </summary>
        public static CapabilityValue ToDto(object value) {
            if(value==null) {
                return new CapabilityValue { Kind=CapabilityValueKind.None };
            }

            if(value is bool boolValue) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.Bool,
                    BoolValue=boolValue
                };
            }
            if(value is string stringValue) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.Text,
                    StringValue=stringValue
                };
            }
            // An enum keeps both its number and its member name, and FromDto prefers the name when
            // an enum type is expected.
            if(value is Enum) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.Enum,
                    IntValue=Convert.ToInt64(value, CultureInfo.InvariantCulture),
                    StringValue=value.ToString()
                };
            }
            // Each bound is widened to double, and a null bound becomes 0.
            if(value is Twain32.Range range) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.Range,
                    Range=new RangeDto {
                        Minimum=ToDouble(range.MinValue),
                        Maximum=ToDouble(range.MaxValue),
                        Step=ToDouble(range.StepSize),
                        Current=ToDouble(range.CurrentValue),
                        Default=ToDouble(range.DefaultValue)
                    }
                };
            }
            // Only the items are copied, each through ToLong. Convert.ToInt64 rounds fractional
            // items to the nearest even integer, so 2.5 becomes 2.
            if(value is Twain32.Enumeration enumeration) {
                long[] values=new long[enumeration.Count];
                for(int i=0; i<enumeration.Count; i++) {
                    values[i]=ToLong(enumeration[i]);
                }
                return new CapabilityValue {
                    Kind=CapabilityValueKind.IntArray,
                    ArrayValues=values
                };
            }
            if(value is System.Drawing.RectangleF rectangle) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.Rectangle,
                    Rectangle=new RectDto {
                        X=rectangle.X,
                        Y=rectangle.Y,
                        Width=rectangle.Width,
                        Height=rectangle.Height
                    }
                };
            }

            // Any other array is also sent as IntArray, so its elements go through the same long
            // conversion.
            if(value is Array array) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.IntArray,
                    ArrayValues=ToLongArray(array)
                };
            }

            if(value is float || value is double || value is decimal) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.Float,
                    FloatValue=Convert.ToDouble(value, CultureInfo.InvariantCulture)
                };
            }
            // A ulong above long.MaxValue makes Convert.ToInt64 throw OverflowException.
            if(value is byte || value is sbyte || value is short || value is ushort ||
                value is int || value is uint || value is long || value is ulong) {
                return new CapabilityValue {
                    Kind=CapabilityValueKind.Integer,
                    IntValue=Convert.ToInt64(value, CultureInfo.InvariantCulture)
                };
            }

            return new CapabilityValue {
                Kind=CapabilityValueKind.Text,
                StringValue=Convert.ToString(value, CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// The cases are checked in this order: None, Range, Rectangle, arrays, expected enum,
        /// Bool, Text, Float, then the integer fallback. A Range or Rectangle kind without its
        /// payload falls through to the later cases.
        /// </summary>
        public static object FromDto(CapabilityValue value, Type expectedType) {
            if(value.Kind==CapabilityValueKind.None) {
                return null;
            }

            if(value.Kind==CapabilityValueKind.Range && value.Range!=null) {
                // The range's element type is the expected type when that is a non-enum value
                // type, and float otherwise. For example, with int expected, a Minimum of 1.0
                // becomes int 1.
                Type rangeType=expectedType!=null && expectedType.IsValueType && !expectedType.IsEnum
                    ? expectedType
                    : typeof(float);
                return Twain32.Range.CreateRange(
                    ConvertValue(value.Range.Minimum, rangeType),
                    ConvertValue(value.Range.Maximum, rangeType),
                    ConvertValue(value.Range.Step, rangeType),
                    ConvertValue(value.Range.Default, rangeType),
                    ConvertValue(value.Range.Current, rangeType));
            }
            if(value.Kind==CapabilityValueKind.Rectangle && value.Rectangle!=null) {
                return new System.Drawing.RectangleF(
                    value.Rectangle.X, value.Rectangle.Y,
                    value.Rectangle.Width, value.Rectangle.Height);
            }

            // Taken whenever either array field is set, whatever the Kind. Without an array
            // expected type the elements stay boxed longs or doubles. ArrayValues wins over
            // FloatArrayValues, and with neither the array is empty.
            if(value.Kind==CapabilityValueKind.IntArray || value.ArrayValues!=null || value.FloatArrayValues!=null) {
                // For example, an expected type of int[] with ArrayValues [1,2] yields int[]{1,2}.
                Type elementType=expectedType!=null && expectedType.IsArray
                    ? expectedType.GetElementType()
                    : typeof(object);
                Array values=(Array)value.ArrayValues ?? (Array)value.FloatArrayValues ?? new long[0];
                Array array=Array.CreateInstance(elementType, values.Length);
                for(int i=0; i<values.Length; i++) {
                    array.SetValue(ConvertValue(values.GetValue(i), elementType), i);
                }
                return array;
            }

            // This applies to any Kind that reaches this point. The name wins over the number, and
            // a name not defined in the enum makes Enum.Parse throw. Without a name, a null
            // IntValue maps to 0.
            if(expectedType!=null && expectedType.IsEnum) {
                if(value.StringValue!=null) {
                    return Enum.Parse(expectedType, value.StringValue, ignoreCase: true);
                }
                return Enum.ToObject(expectedType, value.IntValue ?? 0);
            }

            // A null BoolValue yields false, and a null StringValue below is returned as null.
            if(value.Kind==CapabilityValueKind.Bool) {
                return value.BoolValue ?? false;
            }
            if(value.Kind==CapabilityValueKind.Text) {
                return value.StringValue;
            }

            if(value.Kind==CapabilityValueKind.Float) {
                if(expectedType==null) {
                    return value.FloatValue ?? 0.0;
                }
                return ConvertValue(value.FloatValue ?? 0.0, expectedType);
            }

            // This covers Integer and any Kind not handled above. With no expected type the result
            // is a boxed long, and a null IntValue becomes 0.
            if(expectedType==null) {
                return value.IntValue ?? 0;
            }
            return ConvertValue(value.IntValue ?? 0, expectedType);
        }

        /// <summary>
        /// Object and string targets return the value unchanged, so a string target still receives
        /// a boxed number. Bool uses Convert.ToBoolean, where any nonzero number is true.
        /// Convert.ChangeType throws when the value does not fit the target type.
        /// </summary>
        private static object ConvertValue(object value, Type targetType) {
            if(targetType==typeof(object) || targetType==typeof(string)) {
                return value;
            }
            if(targetType.IsEnum) {
                return Enum.ToObject(targetType, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if(targetType==typeof(bool)) {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }

        private static long[] ToLongArray(Array array) {
            long[] result=new long[array.Length];
            for(int i=0; i<array.Length; i++) {
                result[i]=ToLong(array.GetValue(i));
            }
            return result;
        }

        /// <summary>
        /// Null becomes 0, and an enum contributes its underlying numeric value.
        /// </summary>
        private static long ToLong(object value) {
            if(value==null) {
                return 0;
            }
            if(value is Enum enumValue) {
                return Convert.ToInt64(enumValue, CultureInfo.InvariantCulture);
            }
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        private static double ToDouble(object value) {
            if(value==null) {
                return 0;
            }
            if(value is Enum enumValue) {
                return Convert.ToDouble(enumValue, CultureInfo.InvariantCulture);
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }
}
