using System;
using System.ComponentModel;
using System.Globalization;

namespace Hmi_Bridge
{
    /// <summary>
    /// Lets a Generic be shown or bound as string, bool, int or double by reading its current
    /// value.
    /// </summary>
    public class GenericTypeConverter : TypeConverter
    {
        // Consente la conversione dal testo (es. nelle caselle di input del Designer)
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string)) {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        // Il testo inserito diventa il valore di una nuova variabile di tipo String
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text) {
                return new Generic { VarType = Generic.VarType_.String, ValueRaw = text };
            }
            return base.ConvertFrom(context, culture, value);
        }

        // Consente la conversione dell'oggetto verso diversi tipi (es. int, double, String)
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string) || 
                destinationType == typeof(bool) || 
                destinationType == typeof(int) || 
                destinationType == typeof(double))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        // Esegue la conversione effettiva. È qui che l'oggetto viene trasformato nel tipo desiderato.
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is Generic generic)
            {
                // Estrae il valore effettivo dalla variabile utilizzando ReadValue<T>
                if (destinationType == typeof(string)) {
                    // A null string value is returned as "" so bindings never receive null.
                    return generic.ReadValue<string>(null) ?? "";
                }
                if (destinationType == typeof(bool)) {
                    return generic.ReadValue<bool>(false);
                }
                if (destinationType == typeof(int)) {
                    return generic.ReadValue<int>(0);
                }
                if (destinationType == typeof(double)) {
                    return generic.ReadValue<double>(0d);
                }
            }

            // Non-Generic values and other target types fall back to the base behavior.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
