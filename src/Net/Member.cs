/*
 * Wraps a reflection MemberInfo for a field or property and reports its name, declared type,
 * attributes and whether it can be read or written. A field counts as writable unless it is
 * readonly (IsInitOnly) and is always readable. Type, CanWrite and CanRead throw
 * NotSupportedException for any other member kind.
 */
using System.Reflection;

namespace ElviLor.Enc.Net;

public sealed class Member
{
  private readonly MemberInfo _member;

  internal Member(MemberInfo member) => _member = member;

  public string Name => _member.Name;
  
  /// <summary>
  /// Matches on the runtime MemberInfo subtype, while CanWrite and CanRead switch on MemberType;
  /// all three reject methods, events and constructors.
  /// </summary>
  public Type Type => _member switch
  {
    FieldInfo field => field.FieldType,
    PropertyInfo property => property.PropertyType,
    _ => throw new NotSupportedException(_member.GetType().Name)
  };
  
  public bool IsDefined(Type attributeType)
  {
    ArgumentNullException.ThrowIfNull(attributeType);
    return Attribute.IsDefined(_member, attributeType);
  }
  
  public Attribute? GetAttribute(Type attributeType, bool inherit)
    => Attribute.GetCustomAttribute(_member, attributeType, inherit);

  public bool CanWrite
  {
    get
    {
      return _member.MemberType switch
      {
        MemberTypes.Property => ((PropertyInfo)_member).CanWrite,
        MemberTypes.Field => !((FieldInfo)_member).IsInitOnly,
        _ => throw new NotSupportedException(_member.MemberType.ToString())
      };
    }
  }

  public bool CanRead
  {
    get
    {
      return _member.MemberType switch
      {
        MemberTypes.Property => ((PropertyInfo)_member).CanRead,
        MemberTypes.Field => true,
        _ => throw new NotSupportedException(_member.MemberType.ToString())
      };
    }
  }
}
