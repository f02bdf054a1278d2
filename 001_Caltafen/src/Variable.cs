/*
 * A named data item that also carries format, rounding, bounds and validation fields. The DataItem
 * constructor copies the kind and value of another item. ToString renders the held value by its
 * type, applying Format only to numbers.
 */
using System;

namespace Caltafen
{
    public class Variable : DataItem
    {
        public string Name { get; set; }
        public string Format { get; set; }
        public int? RoundDecs { get; set; }
        public decimal? Min { get; set; }
        public decimal? Max { get; set; }
        public string ValidationRule { get; set; }
        public bool IsReference { get; set; }
        public Variable() { }
        /// <summary>
        /// Copies by type. An error item throws with its message, Null calls Null(), and numeric
        /// and string values are copied. An Object item leaves the new variable in its default
        /// state, and Name and the other fields are never copied.
        /// </summary>
        public Variable(DataItem value)
        {
            if (value.IsError)
                throw new Exception(value.Message);
            switch (value.Type)
            {
                case DataTypes.Null:
                    this.Null();
                    break;
                case DataTypes.Numeric:
                    this.NumericValue = value.NumericValue;
                    break;
                case DataTypes.String:
                    this.StringValue = value.StringValue;
                    break;
                default:
                    // An item whose Type is Error throws here even when IsError was false.
                    if (value.Type == DataTypes.Error)
                        throw new Exception(value.Message);
                    break;
            }
        }

        public override string ToString()
        {
            switch (Type)
            {
                case DataTypes.String:
                    return StringValue;
                case DataTypes.Numeric:
                    // A null Format is passed on as an empty format string.
                    return NumericValue.ToString(Format ?? "");
                case DataTypes.Null:
                    return "";
                case DataTypes.Error:
                    return "_ERR_";
                default:
                    return "";
            }
        }

        /// <summary>
        /// A blank fmt defers to ToString(), so Format still applies. Otherwise fmt replaces Format
        /// for numeric values only, and strings come back unchanged.
        /// </summary>
        public string ToString(string fmt)
        {
            if (string.IsNullOrWhiteSpace(fmt))
                return ToString();
            switch (Type)
            {
                case DataTypes.String:
                    return StringValue;
                case DataTypes.Numeric:
                    return NumericValue.ToString(fmt);
                case DataTypes.Null:
                    return "";
                case DataTypes.Error:
                    return "_ERR_";
                default:
                    return "";
            }
        }
    }
}
