/*
 * Immutable list of a type's public instance fields and properties, sorted by name and wrapped as
 * Member. The list is built once from the cached member array; sorting produces a new array, so
 * the shared cache array is not changed.
 */
using System.Collections;
using System.Reflection;

namespace ElviLor.Enc.Net;

public sealed class MemberSet : IReadOnlyList<Member>
{
  private readonly Member[] _members;
  
  internal MemberSet(Type type)
  {
    _members = type
               .GetPropertyMembers(BindingFlags.Public | BindingFlags.Instance)
               .OrderBy(x => x.Name)
               .Select(member => new Member(member))
               .ToArray();
  }

  public IEnumerator<Member> GetEnumerator()
  {
    foreach (var member in _members)
      yield return member;
  }

  public int Count => _members.Length;
  
  public Member this[int index] => _members[index];

  IEnumerator IEnumerable.GetEnumerator()
  {
    return this.GetEnumerator();
  }
}
