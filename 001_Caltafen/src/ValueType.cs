/*
 * Wraps a struct value with optional bounds, rounding and display format. Assigning Value checks
 * Min and Max first. When T is decimal, double or float and RoundDecs is set, the setter then
 * rounds to that many decimals before storing. ToString applies Format, and implicit conversions
 * let a plain T and the wrapper stand in for each other.
 */
using System;

namespace Caltafen
{
    public class ValueType<T> where T : struct, System.IComparable<T>
    {
        public int? RoundDecs { get; set; }
        public T? Min { get; set; }
        public T? Max { get; set; }
        public string Format { get; set; }
        public ValueType() { }
        /// <summary>
        /// This assigns through the Value setter, but Min, Max and RoundDecs are still unset here,
        /// so neither this constructor nor the implicit conversion from T checks bounds or rounds.
        /// Setting Min or Max later does not recheck a stored value.
        /// </summary>
        public ValueType(T val) { Value = val; }
        public static implicit operator ValueType<T>(T value)
        {
            return new ValueType<T>(value);
        }
        /// <summary>
        /// Converting a null wrapper to T throws a NullReferenceException, because Value is read on
        /// it.
        /// </summary>
        public static implicit operator T(ValueType<T> strc)
        {
            return strc.Value;
        }

        private T _value;
        public T Value
        {
            get { return _value; }
            set
            {
                // Bounds are tested on the unrounded input. With RoundDecs 2 and Min 1.0, an input
                // of 0.996 is rejected even though it would round to 1.00.
                if(Min.HasValue)
                {
                    if(Min.Value.CompareTo(value) > 0)
                    {
                        throw new Exception("El valor no puede ser menor a " + Min.ToString());
                    }
                }
                if (Max.HasValue)
                {
                    if (Max.Value.CompareTo(value) < 0)
                    {
                        throw new Exception("El valor no puede ser mayor que " + Max.ToString());
                    }
                }
                // Integer types count as numeric but reach the default branch, so RoundDecs never
                // changes them.
                if(IsNumeric())
                {
                    if(RoundDecs.HasValue)
                    {
                        switch(Type.GetTypeCode(typeof(T)))
                        {
                            case TypeCode.Decimal:
                                _value = (T)((object)System.Math.Round(System.Convert.ToDecimal(value), System.Convert.ToInt32(RoundDecs)));
                                break;
                            case TypeCode.Double:
                                _value = (T)((object)System.Math.Round(System.Convert.ToDouble(value), System.Convert.ToInt32(RoundDecs)));
                                break;
                            case TypeCode.Single:
                                // There is no float rounding overload in use, so the float is
                                // widened to double, rounded, and narrowed back.
                                _value = (T)((object)(float)System.Math.Round(System.Convert.ToSingle(value), System.Convert.ToInt32(RoundDecs)));
                                break;
                            default:
                                _value = value;
                                break;
                        }
                    } else
                    {
                        _value = value;
                    }
                } else
                {
                    _value = value;
                }
            }
        }

        public override string ToString()
        {
            if (Format != null)
            {
                // A Format containing braces is used as a whole composite format, as in "Total:
                // {0}"; otherwise it is treated as a specifier, so "N2" becomes "{0:N2}".
                if (Format.IndexOf('{') >= 0 && Format.IndexOf('}') > 0)
                    return string.Format(Format, _value);
                else
                    return string.Format("{0:" + Format + "}", _value);
            }
            else
            {
                return _value.ToString();
            }
        }

        /// <summary>
        /// True for the built-in integer and floating-point types plus decimal; char, bool,
        /// DateTime and other structs are not numeric.
        /// </summary>
        public bool IsNumeric()
        {
            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return true;
            }
            return false;
        }
    }
}
