/*
 * Returns simple type names; a null object yields the text null_object instead of throwing.
 */
namespace ElviLor.Enc.Net;

public static class StringUtil
{
    public static string SimpleClassName(object o) => o?.GetType().Name ?? "null_object";

    public static string SimpleClassName<T>() => typeof(T).Name;
    
    public static string SimpleClassName(Type type) => type.Name;
}
