using System.ComponentModel;
using System.Reflection;

namespace ElviLor.Enc.Net.Tests;

public interface INamed
{
    string Name { get; }
}

public interface ILabelled : INamed
{
    [Description("label")]
    string Label { get; set; }
}

public class Target
{
    [Description("count")]
    public int Count;
    public Color Color;
    public int? Maybe;
    public long Id { get; set; }
    public string Text { get; private set; } = "";
    public int WriteOnly { set { } }
    public void Method() { }
}

public class ReadOnlyField
{
    public readonly int Fixed;
}

public class MemberTests
{
    [Fact]
    public void MemberSetListsPublicFieldsAndPropertiesByName()
    {
        var set = typeof(Target).GetMemberSet();
        Assert.Equal(new[] { "Color", "Count", "Id", "Maybe", "Text", "WriteOnly" }, set.Select(m => m.Name));
        Assert.Equal(6, set.Count);

        var count = set[1];
        Assert.Equal(typeof(int), count.Type);
        Assert.True(count.IsDefined(typeof(DescriptionAttribute)));
        Assert.Equal("count", ((DescriptionAttribute)count.GetAttribute(typeof(DescriptionAttribute), false)!).Description);
        Assert.False(set[2].IsDefined(typeof(DescriptionAttribute)));
        Assert.Null(set[2].GetAttribute(typeof(DescriptionAttribute), true));
        Assert.True(count.CanRead);
        Assert.True(count.CanWrite);
        Assert.False(typeof(ReadOnlyField).GetMemberSet()[0].CanWrite);

        var text = set[4];
        Assert.Equal(typeof(string), text.Type);
        Assert.True(text.CanRead);
        Assert.True(text.CanWrite);   // private set도 쓰기 가능한 프로퍼티로 본다.
        Assert.False(set[5].CanRead);

        var labelled = typeof(ILabelled).GetMemberSet();
        Assert.Equal(new[] { "Label", "Name" }, labelled.Select(m => m.Name));
        Assert.True(labelled[0].IsDefined(typeof(DescriptionAttribute)));
        Assert.False(labelled[1].CanWrite);
    }

    [Fact]
    public void MemberExtensionsReadWriteAndConvertValues()
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
        var cached = typeof(Target).GetPropertyMembers(flags);
        Assert.Same(cached, typeof(Target).GetPropertyMembers(flags));
        var uncached = typeof(Target).GetPropertyMembers(flags, false);
        Assert.NotSame(cached, uncached);
        Assert.Equal(cached, uncached);
        Assert.Equal(new[] { "Label", "Name" }, typeof(ILabelled).GetPropertyMembers(flags).Select(m => m.Name).Order());

        var target = new Target();
        var count = cached.Single(m => m.Name == "Count");
        var id = cached.Single(m => m.Name == "Id");
        var color = cached.Single(m => m.Name == "Color");
        var maybe = cached.Single(m => m.Name == "Maybe");
        count.SetValue(target, "42", System.Globalization.CultureInfo.InvariantCulture);
        id.SetValue(target, 7);
        color.SetValue(target, 7);
        maybe.SetValue(target, 5L);
        Assert.Equal((42, 7L, Color.Blue, (int?)5), (target.Count, target.Id, target.Color, target.Maybe));
        maybe.SetValue(target, null);
        Assert.Null(target.Maybe);

        Assert.Equal(42, count.GetValue(target));
        Assert.Equal(7L, id.GetValue(target));
        Assert.Equal(typeof(int?), maybe.GetActualType());
        Assert.Equal(typeof(long), id.GetActualType());

        var method = typeof(Target).GetMethod(nameof(Target.Method))!;
        Assert.Throws<ArgumentException>(() => method.SetValue(target, 1));
        Assert.Throws<ArgumentException>(() => method.GetValue(target));
        Assert.Throws<ArgumentException>(() => method.GetActualType());
    }
}
