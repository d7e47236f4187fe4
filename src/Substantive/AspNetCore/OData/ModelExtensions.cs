/*
 * Copies property values from one object to another of the same type for OData updates, skipping
 * properties locked by a true ODataNotUpdateAttribute and generic collection types other than
 * byte[].
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Substantive.ComponentModel.Attributes;

namespace Substantive.AspNetCore.OData;

public static class ModelExtensions
{
    public static void Copy<T>(this T from, T to)
    {
        // Only public properties of the static type T are read, so members declared solely on a
        // derived runtime type are left untouched.
        var propInfos = typeof(T).GetProperties().Where(propertyInfo => propertyInfo.CanRead && propertyInfo.CanWrite &&
                                                                        !HasODataNotUpdateAttribute(propertyInfo) &&
                                                                        IsValidPropertyType(propertyInfo.PropertyType)).ToArray();
        foreach (var propertyInfo in propInfos)
        {
            // Values are assigned as they are, so reference-typed properties end up shared by both
            // objects.
            propertyInfo.SetValue(to, propertyInfo.GetValue(from));
        }
    }

    private static bool IsImplementsGenericInterface([NotNull] this Type type, Type interfaceType)
    {
        return type.IsGenericType(interfaceType) ||
               type.GetTypeInfo().ImplementedInterfaces.Any(info => info.IsGenericType(interfaceType));
    }

    private static bool IsGenericType([NotNull] this Type type, Type genericType)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition() == genericType;
    }

    private static bool IsValidPropertyType(Type propertyType)
    {
        // Arrays implement ICollection<T>, so int[] is skipped and byte[] needs its own exception;
        // strings implement no ICollection<>, so they are copied.
        return (!propertyType.IsImplementsGenericInterface(typeof(ICollection<>))) ||
               (propertyType == typeof(byte[]));
    }

    private static bool HasODataNotUpdateAttribute(PropertyInfo propertyInfo)
    {
        // Inherit true also finds the attribute on overridden properties declared in a base class;
        // as in PATCH, only an attribute whose Value is true locks the property.
        return Attribute.GetCustomAttribute(propertyInfo, typeof(ODataNotUpdateAttribute), true) is ODataNotUpdateAttribute attribute && attribute.Value;
    }
}
