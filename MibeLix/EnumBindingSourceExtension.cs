/*
 * Markup extension that returns every value of a given enum type as an array. For a nullable enum
 * type, the array gets one extra leading element.
 */
using System;
using System.Windows.Markup;

namespace MibeLix {
    public class EnumBindingSourceExtension : MarkupExtension {
        private Type _enumType;
        public Type EnumType {
            get { return this._enumType; }
            set {
                if (value != this._enumType) {
                    if (null != value) {
                        // Nullable wrappers are unwrapped before the check, so int? is rejected
                        // while a nullable enum is accepted; null is allowed and clears the type.
                        Type enumType = Nullable.GetUnderlyingType(value) ?? value;
                        if (!enumType.IsEnum) {
                            throw new ArgumentException("Type must be for an Enum.");
                        }
                    }
                    this._enumType = value;
                }
            }
        }
        public EnumBindingSourceExtension() {

        }
        public EnumBindingSourceExtension(Type enumType) {
            this.EnumType = enumType;
        }
        public override object ProvideValue(IServiceProvider serviceProvider) {
            if (null == this._enumType) {
                throw new InvalidOperationException("The EnumType must be specified.");
            }
            Type actualEnumType = Nullable.GetUnderlyingType(this._enumType) ?? this._enumType;
            Array enumValues = Enum.GetValues(actualEnumType);
            if (actualEnumType == this._enumType) {
                return enumValues;
            }
            // For an enum with values A, B and C wrapped in Nullable, this builds a four-slot
            // array; the copy fills slots 1 to 3, and slot 0 keeps the enum's default zero value.
            Array tempArray = Array.CreateInstance(actualEnumType, enumValues.Length + 1);
            enumValues.CopyTo(tempArray, 1);
            return tempArray;
        }
    }
}
