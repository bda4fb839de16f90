/*
 * Abstract base for automation extender providers: subclasses supply GetExtender and CanExtend,
 * and can call GetPropertyValue to read a named property of the extended object through
 * TypeDescriptor and convert it to the type they want.
 */
using EnvDTE;

using System;
using System.ComponentModel;

namespace Jalvara.VisualStudio {

    public abstract class ExtenderProviderBase : EnvDTE.IExtenderProvider {

        public abstract object GetExtender( string ExtenderCATID,
                                            string ExtenderName,
                                            object ExtendeeObject,
                                            IExtenderSite ExtenderSite,
                                            int Cookie );

        public abstract bool CanExtend( string ExtenderCATID,
                                        string ExtenderName,
                                        object ExtendeeObject );

        /// <summary>
        /// Returns default when the property is missing or its value is null, the value itself when
        /// it is already a T, and otherwise the value converted by T's TypeConverter. For example,
        /// a "Count" property holding the string "12" read as int passes CanConvertFrom and IsValid
        /// and gives 12, whereas "abc" fails IsValid and throws InvalidOperationException.
        /// </summary>
        protected virtual T GetPropertyValue<T>( object source, string propertyName, bool ignoreCase = true ) {
            Guard.NotNull( source, nameof( source ) );
            Guard.NotNullOrWhitespace( propertyName, nameof( propertyName ) );

            // With ignoreCase left true, "count" also finds a property named Count.
            PropertyDescriptor descriptor = TypeDescriptor.GetProperties( source ).Find( propertyName, ignoreCase );
            object value = null;

            if( descriptor != null ) {
                value = descriptor.GetValue( source );
            }

            if( value is null ) {
                return default;
            }

            if( value is T result ) {
                return result;
            }

            TypeConverter converter = TypeDescriptor.GetConverter( typeof( T ) );

            // A converter that cannot convert from the value's type makes this throw
            // InvalidCastException.
            if( !converter.CanConvertFrom( value.GetType( ) ) ) {
                throw new InvalidCastException( );
            }

            if( !converter.IsValid( value ) ) {
                throw new InvalidOperationException( $"value '{value}' cannot be converted to type {typeof( T )}" );
            }

            return (T)converter.ConvertFrom( value );
        }
    }

}
