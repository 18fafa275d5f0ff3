/*
 * Holds a literal or computed value together with an optional ValueType recording its kind. Typed
 * constructors fix the type directly, while the Value setter and InitializeForValue derive it from
 * the runtime type through GetValueTypeForValue. A null Type marks null, the empty result, or a
 * value whose type has not been derived. GetValueAsString and TypeAsColumnDataType both read the
 * type to choose their output.
 */
using System;
using System.Globalization;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain;

public class ValueExpression : LogicalExpression, IValueExpression
{
    private object _value;

    public ValueExpression(ValueExpression copyFrom)
        : base(copyFrom)
    {
        _value = copyFrom._value;
        Type = copyFrom.Type;
    }

    public ValueExpression(ParserRuleContext context, object value, ValueType type)
        : base(context, false)
    {
        // Value is set while Type is still null, so the setter stores it without deriving a type,
        // and the explicit type assigned next stands. Swapping these two lines would make the
        // setter derive the type from the value instead and throw for unsupported values.
        Value = value;
        Type = type;
    }

    public ValueExpression(ParserRuleContext context)
        : base(context, false)
    {
        Type = null;
    }

    public ValueExpression(ParserRuleContext context, object value)
        : base(context, false)
    {
        // Type is never set here, so the value is kept with a null Type.
        Value = value;
    }

    public ValueExpression(ParserRuleContext context, string value)
        : base(context, false)
    {
        // The typed constructors write _value directly, skipping the setter and its type
        // derivation.
        _value = value;
        Type = ValueType.String;
    }

    public ValueExpression(ParserRuleContext context, int value)
        : base(context, false)
    {
        _value = value;
        Type = ValueType.Integer;
    }

    public ValueExpression(ParserRuleContext context, long value)
        : base(context, false)
    {
        _value = value;
        Type = ValueType.Integer;
    }

    public ValueExpression(ParserRuleContext context, float value)
        : base(context, false)
    {
        // A float is widened to double when stored, while int and long both map to Integer.
        _value = (double)value;
        Type = ValueType.Float;
    }

    public ValueExpression(ParserRuleContext context, double value)
        : base(context, false)
    {
        _value = value;
        Type = ValueType.Float;
    }

    public ValueExpression(ParserRuleContext context, DateTime value)
        : base(context, false)
    {
        _value = value;
        Type = ValueType.DateTime;
    }

    public ValueExpression(ParserRuleContext context, bool value)
        : base(context, false)
    {
        _value = value;
        Type = ValueType.Boolean;
    }

    // Constructor for transformations
    public ValueExpression(object value = null, bool initializeTypeFromValue = false)
        : base(null)
    {
        // The flag defaults to false here, so unless asked the value is stored with a null Type.
        InitializeForValue(value, initializeTypeFromValue);
    }

    /// <summary>
    /// Unlike the constructor, this derives the type by default, e.g. InitializeForValue(5) sets
    /// Type to Integer. A value with no mapping sets Type to null without throwing.
    /// </summary>
    public void InitializeForValue(object value, bool initializeTypeFromValue = true)
    {
        _value = value;
        if (initializeTypeFromValue)
        {
            Type = GetValueTypeForValue(value);
        }
    }

    public object Value
    {
        get => _value;
        set
        {
            // Null and the empty result clear the type. A null Type before the call means the
            // value is stored as is, and only an already typed expression has its type recomputed
            // from the new value.
            if (value == null || value == EmptyResult.Instance)
            {
                Type = null;
            }
            else if (Type == null)
            {
                // Delayed initialization; type will be initiated from value passed in
                _value = value;
                return;
            }
            else
            {
                // For example, an Integer node given 2.5 becomes Float, and a value with no
                // mapping, such as a char, throws EvaluationException.
                Type = GetValueTypeForValue(value);
                if (Type == null)
                {
                    throw new EvaluationException("This value could not be handled: " + value);
                }
            }
            _value = value;
        }
    }

    private ValueType? GetValueTypeForValue(object? value)
    {
        if (value == null)
        {
            return null;
        }

        // Dispatches on TypeCode: decimal and both floating kinds count as Float, and every signed
        // and unsigned integer width counts as Integer. Char, DBNull and any non-primitive object
        // give null.
        switch (System.Type.GetTypeCode(value.GetType()))
        {
            case TypeCode.Boolean:
                return ValueType.Boolean;

            case TypeCode.DateTime:
                return ValueType.DateTime;

            case TypeCode.Single:
            case TypeCode.Decimal:
            case TypeCode.Double:
                return ValueType.Float;

            case TypeCode.SByte:
            case TypeCode.Byte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
                return ValueType.Integer;

            case TypeCode.String:
                return ValueType.String;

            default:
                return null;
        }
    }

    public ValueType? Type { get; set; }

    public ColumnDataType? TypeAsColumnDataType
    {
        get
        {
            switch (Type)
            {
                case ValueType.Boolean:
                    return ColumnDataType.Boolean;

                case ValueType.DateTime:
                    return ColumnDataType.DateTime;

                case ValueType.Float:
                    return ColumnDataType.Float;

                case ValueType.Integer:
                    return ColumnDataType.Integer;

                case ValueType.String:
                    return ColumnDataType.String;
            }

            // Also reached for a null Type, so untyped values report Any.
            return ColumnDataType.Any;
        }
    }

    public override void Accept(LogicalExpressionVisitor visitor)
    {
        visitor.Visit(this);
    }

    public string GetValueAsString(NumberFormatInfo numberFormatInfo = null)
    {
        if (Type == null)
        {
            // The empty result renders as an empty string, while a plain null renders as the word
            // null.
            if (Value == EmptyResult.Instance)
            {
                return "";
            }
            return "null";
        }

        switch (Type)
        {
            case ValueType.Boolean:
                return Convert.ToBoolean(Value) ? "true" : "false";

            case ValueType.DateTime:
                // The DateTime is wrapped in # marks using its default string form.
                return "#" + Value + "#";

            case ValueType.Float:
                // Without format info, the double is written with the invariant culture. With
                // format info, the value's string is parsed as a decimal and re-formatted with
                // that info.
                string valueText = numberFormatInfo == null
                    ? Convert.ToDouble(Value).ToString(CultureInfo.InvariantCulture)
                    : decimal.Parse(Value?.ToString() ?? "").ToString(numberFormatInfo);
                // Keeps a float recognisable as one: 3.0 writes as "3" under the invariant
                // culture, so ".0" is appended to give "3.0".
                if (!valueText.Contains("."))
                {
                    valueText += ".0";
                }
                return valueText;

            case ValueType.Integer:
                return Convert.ToInt64(Value).ToString(CultureInfo.InvariantCulture);

            case ValueType.String:
                return Functions.ToStringExpression(Value);
        }

        // Reached only for a Type outside the five listed kinds.
        return "";
    }

    public override LogicalExpression MakeCopy()
    {
        return new ValueExpression(this);
    }
}
