/*
 * Immutable value for one SysCheck reading as built by ParseSysCheckValues: the field, its raw
 * text, and whether it came from a reference tag. ToString marks references, so Level, "94.00",
 * true gives "Level (Ref) 94.00".
 */
using System;

namespace DalleVex.TEDS
{
    /// <summary>
    ///     Value read from SysCheck instrument
    /// </summary>
    public readonly struct SysCheckValue
    {
        public SysCheckValue(SysCheckField valueType, string value, bool isReference)
        {
            ValueType = valueType;
            Value = value;
            IsReference = isReference;
        }

        public SysCheckField ValueType { get; }
        public string Value { get; }
        public bool IsReference { get; }

        public override string ToString() 
        {
            if (IsReference)
            {
                return string.Format("{0} (Ref) {1}", ValueType, Value);
            }
            else
            {
                return string.Format("{0} {1}", ValueType, Value);
            }
        }
    }
}
