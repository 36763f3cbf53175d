/*
 * Reflection helpers that collect a type's fields and properties and read or write them through
 * MemberInfo. GetPropertyMembers lists fields first and then properties. It can cache the array
 * per type and binding flags in a shared concurrent dictionary, which MemberSet relies on.
 * SetValue converts the incoming value to the member's declared type before assigning it.
 * SetValue, GetValue and GetActualType accept only fields and properties.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace ElviLor.Enc.Net;

public static class MemberExtensions
{
  /// <summary>
  /// Keyed by the (type, flags) pair; GetOrAdd hands every caller the same cached array instance,
  /// so callers must not modify it.
  /// </summary>
  private static readonly
    ConcurrentDictionary<(Type type, BindingFlags flags), MemberInfo[]>
    propertyMemberCache = new();
  
  /// <summary>
  /// 인터페이스의 경우 상속받은 인터페이스의 프로퍼티까지 모두 가져옴
  /// </summary>
  public static IEnumerable<PropertyInfo> GetTypeAndInterfaceProperties(this Type type, BindingFlags flags)
  {
    // GetProperties on an interface omits the properties of the interfaces it extends, so the
    // interface and each interface from GetInterfaces are queried; a property declared in several
    // of them appears once per declaring interface.
    return type.IsInterface
             ? new[] { type }.Concat(type.GetInterfaces()).SelectMany(i => i.GetProperties(flags))
             : type.GetProperties(flags);
  }

  /// <summary>
  /// 타입의 모든 필드와 프로퍼티를 가져옴 (useCache가 true이면 캐시 사용)
  /// </summary>
  public static MemberInfo[] GetPropertyMembers(this Type type, BindingFlags flags, bool useCache = true)
  {
    return useCache
             ? propertyMemberCache.GetOrAdd((type, flags),
                                            key => key.type.GetFields(key.flags).Concat(key.type.GetTypeAndInterfaceProperties(key.flags).Cast<MemberInfo>())
                                                   .ToArray())
             : [.. type.GetFields(flags).Concat(type.GetTypeAndInterfaceProperties(flags).Cast<MemberInfo>())];
  }

  /// <summary>
  /// 타입의 공개 인스턴스 필드와 프로퍼티 목록(<see cref="MemberSet"/>)을 가져옴
  /// </summary>
  public static MemberSet GetMemberSet(this Type type) => new(type);

  public static void SetValue(this MemberInfo member, object? obj, object? value,
                              IFormatProvider? formatProvider = null)
  {
    switch (member)
    {
      case PropertyInfo property:
        property.SetValue(obj, ConvertIfNeeded(value, property.PropertyType, formatProvider));
        break;

      case FieldInfo field:
        field.SetValue(obj, ConvertIfNeeded(value, field.FieldType, formatProvider));
        break;

      default:
        throw new ArgumentException("member must be of type FieldInfo or PropertyInfo", nameof(member));
    }

    return;

    // A null value passes through unchanged. For a Nullable<int> target and a boxed long 5, the
    // underlying int type is used, and Convert.ChangeType yields int 5. Enum targets go through
    // Enum.ToObject with the numeric value.
    static object? ConvertIfNeeded(object? value, Type targetType, IFormatProvider? formatProvider)
    {
      if (value is null)
        return null;

      if (targetType.IsInstanceOfType(value))
        return value; // 타입이 일치하면 그대로 반환

      var valueType = Nullable.GetUnderlyingType(targetType) ?? targetType;

      if (valueType.IsInstanceOfType(value))
        return value; // 캐스팅 가능 시 변환 없이 반환

      return valueType.IsEnum
               ? Enum.ToObject(valueType, value) // 열거형(Enum) 변환
               : Convert.ChangeType(value, valueType, formatProvider);
    }
  }

  public static object? GetValue(this MemberInfo member, object? source)
  {
    switch (member)
    {
      case PropertyInfo property:
        return property.GetValue(source);

      case FieldInfo field:
        return field.GetValue(source);

      default:
        throw new ArgumentException("member must be of type FieldInfo or PropertyInfo", nameof(member));
    }
  }
  
  public static Type GetActualType(this MemberInfo member)
  {
    return member.MemberType switch
    {
      MemberTypes.Field => ((FieldInfo)member).FieldType,
      MemberTypes.Property => ((PropertyInfo)member).PropertyType,
      _ => throw new ArgumentException("member must be of type FieldInfo or PropertyInfo"),
    };
  }
}
