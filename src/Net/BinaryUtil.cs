/*
 * Computes the byte size and alignment of values and types laid out as padded binary records, and
 * writes primitives, enums, strings and arrays into an IBufferWriter with optional byte-order
 * reversal. Sizing walks the serializable members of a type or object, adding forward padding
 * before each member and end padding after the type, and consults registered type converters,
 * member converters and MarshalAs SizeConst attributes along the way. Size, alignment and
 * field-size results sit in concurrent caches whose keys carry a generation number. Every
 * successful converter registration raises that number and clears the caches, so results computed
 * under older converter sets are not reused. Write helpers first lay values out in memory order,
 * then Ordering reverses each unit when isLittleEndian is false.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ElviLor.Enc.Net;

public static class BinaryUtil
{
    /// <summary>
    /// Result of one successful MarshalAs lookup: a SizeConst above zero and the declared type
    /// (field, property or type itself) whose element size it is multiplied by.
    /// </summary>
    private readonly struct MarshalAsInfo
    {
        public readonly int SizeConst;
        public readonly Type FieldType;

        public MarshalAsInfo(int sizeConst, Type fieldType)
        {
            SizeConst = sizeConst;
            FieldType = fieldType;
        }
    }

    /// <summary>
    /// AlignAs별 최대 정렬값을 캐싱합니다.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, int), int> TypeAlignments = new();

    /// <summary>
    /// 멤버별 MarshalAs 정보를 캐싱합니다.
    /// </summary>
    private static readonly ConcurrentDictionary<object, MarshalAsInfo> MarshalAsCache = new();

    /// <summary>
    /// MarshalAs 대상 타입별 크기 계산 결과 캐시.
    /// key: (fieldType, align, isDefaultAlign, generation)
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, int, bool, int), int> FieldSizeCache = new();

    /// <summary>
    /// 동일 타입의 중복 리플렉션을 방지하기 위해 Size를 캐싱합니다.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type ObjType, int Align, int Generation), int> SizeCache = new();

    /// <summary>
    /// 변환기 캐시(타입 기반).
    /// </summary>
    private static readonly ConcurrentDictionary<Type, object?> InstanceCache = new();

    /// <summary>
    /// Type converters keyed by exact target type, at most one per type; GetSize,
    /// IsSerializablePrimitive, WriteArray and WriteConverterValue all read from here.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IBinaryTypeConverter> Converters = new();

    // COW: 등록은 드물고, 읽는 쪽은 null-체크 없이 직접 배열을 순회한다.
    private static volatile IBinaryMemberConverter[] memberConverters = Array.Empty<IBinaryMemberConverter>();
    /// <summary>
    /// Serializes writers of memberConverters so two concurrent registrations cannot both copy the
    /// same old array and lose one of the additions.
    /// </summary>
    private static readonly object MemberConverterLock = new();

    /// <summary>
    /// 멤버 규칙 캐시(타입+멤버 기반). 멤버 순회마다 반복되던 선형 탐색 비용을 제거한다.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, MemberInfo), (int Version, IBinaryMemberConverter? Converter)> MemberConverterCache = new();
    /// <summary>
    /// Generation counter, read with Volatile.Read and raised with Interlocked.Increment. It is
    /// part of every size and alignment cache key and is stored with each member converter cache
    /// entry, so raising it makes all older entries unreachable.
    /// </summary>
    private static int memberConverterVersion = 0;

    /// <summary>
    /// 현재 Generation(memberConverterVersion)과 다른 Generation의 캐시 항목을 정리합니다.
    /// </summary>
    private static void SweepStaleGenerations()
    {
        // A caller that read the old generation before a registration can still add an entry after
        // Clear; comparing each key's generation with the current one removes such late entries.
        // ConcurrentDictionary.Keys is a snapshot, so removing inside these loops is allowed.
        var sweepGen = Volatile.Read(ref memberConverterVersion);
        foreach (var key in SizeCache.Keys)
        {
            if (key.Generation != sweepGen)
                SizeCache.TryRemove(key, out _);
        }
        foreach (var key in TypeAlignments.Keys)
        {
            if (key.Item2 != sweepGen)
                TypeAlignments.TryRemove(key, out _);
        }
        foreach (var key in FieldSizeCache.Keys)
        {
            if (key.Item4 != sweepGen)
                FieldSizeCache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Each RegisterConverter call here raises the generation and clears the caches while they are
    /// still empty. Because these converters claim their TargetType slots first, a later
    /// registration for any of these types returns false.
    /// </summary>
    static BinaryUtil()
    {
        RegisterConverter(new RawStructConverter<DateTime>());
        RegisterConverter(new RawStructConverter<decimal>());
        RegisterConverter(new RawStructConverter<TimeSpan>());
        RegisterConverter(new RawStructConverter<Guid>());
        RegisterConverter(new RawStructConverter<DateTimeOffset>());
        RegisterConverter(new RawStructConverter<DateOnly>());
        RegisterConverter(new RawStructConverter<TimeOnly>());
        RegisterConverter(new RawStructConverter<Half>());
        RegisterConverter(new RawStructConverter<Rune>());
        RegisterConverter(new RawStructConverter<Index>());
        RegisterConverter(new RawStructConverter<Range>());
        RegisterConverter(new NativeIntConverter());
        RegisterConverter(new NativeUIntConverter());
        RegisterConverter(new RawStructConverter<Vector2>());
        RegisterConverter(new RawStructConverter<Vector3>());
        RegisterConverter(new RawStructConverter<Vector4>());
        RegisterConverter(new RawStructConverter<Quaternion>());
        RegisterConverter(new RawStructConverter<Plane>());
        RegisterConverter(new RawStructConverter<Matrix3x2>());
        RegisterConverter(new RawStructConverter<Matrix4x4>());
        RegisterConverter(new RawStructConverter<Complex>());

        RegisterConverter(new VersionConverter());
        RegisterConverter(new IPAddressConverter());
        // Member converters are tried in registration order, so the BigInteger converter is asked
        // before the Uri converter for every member.
        RegisterMemberConverter(new BigIntegerBinaryConverter());
        RegisterMemberConverter(new UriBinaryConverter());
    }

    /// <summary>
    /// Returns false, leaving caches untouched, when a converter for the same TargetType already
    /// exists; the first registration for a type stays in effect.
    /// </summary>
    public static bool RegisterConverter(IBinaryTypeConverter converter)
    {
        ArgumentNullException.ThrowIfNull(converter, nameof(converter));

        // Size는 "고정" + Write가 항상 Size 바이트 전부를 기록하는 계약. 0이하면 '무엇을
        // 기록했는지' 판별 불가해 스트림 프레이밍이 깨진다.
        if (converter.Size <= 0)
            throw new ArgumentException("변환기의 Size는 1 이상이어야 합니다.", nameof(converter));

        if (!Converters.TryAdd(converter.TargetType, converter))
            return false;

        // 리플렉션 변환기가 등록되면, 이미 계산해둔 멤버 크기/정렬이 틀어질 수 있으므로 캐시를 초기화합니다.
        Interlocked.Increment(ref memberConverterVersion);
        SizeCache.Clear();
        TypeAlignments.Clear();
        FieldSizeCache.Clear();
        SweepStaleGenerations();

        return true;
    }

    /// <summary>
    /// Exact type match only: Nullable&lt;T&gt; is not unwrapped and base types or interfaces are
    /// not searched.
    /// </summary>
    public static bool TryGetConverter(Type type, out IBinaryTypeConverter? converter)
        => Converters.TryGetValue(type, out converter);

    /// <summary>
    /// Returns false when a converter of the same runtime class is already registered; otherwise
    /// appends it and invalidates every cache, including per-member converter choices.
    /// </summary>
    public static bool RegisterMemberConverter(IBinaryMemberConverter converter)
    {
        ArgumentNullException.ThrowIfNull(converter, nameof(converter));

        lock (MemberConverterLock)
        {
            // 같은 형식의 컨버터는 중복 등록하지 않는다(리플렉션 비용 회피)
            foreach (var existing in memberConverters)
            {
                // Duplicates are detected by class, not by instance, so a second instance of an
                // already registered converter class is refused even if configured differently.
                if (existing.GetType() == converter.GetType())
                    return false;
            }

            // 검색 순서를 보존하기 위해 뒤에 추가(COW: 새 배열 발행)
            var next = new IBinaryMemberConverter[memberConverters.Length + 1];
            // The new array is filled completely before being published through the volatile
            // field, so a reader never sees a partly filled array.
            Array.Copy(memberConverters, next, memberConverters.Length);
            next[next.Length - 1] = converter;
            memberConverters = next;
        }

        // 멤버 크기/정렬이 바뀔 수 있으니 캐시 무효화
        Interlocked.Increment(ref memberConverterVersion);
        // Unlike RegisterConverter, this also clears member converter choices, since a newly added
        // converter may now claim members that previously had none.
        MemberConverterCache.Clear();
        SizeCache.Clear();
        TypeAlignments.Clear();
        FieldSizeCache.Clear();
        SweepStaleGenerations();

        return true;
    }

    /// <summary>
    /// Cached entries are used only when their stored version equals the current generation. A
    /// member with no matching converter is cached as null, so the linear scan runs once per member
    /// and generation.
    /// </summary>
    public static bool TryGetMemberConverter(Type type, MemberInfo member, out IBinaryMemberConverter? converter)
    {
        var version = Volatile.Read(ref memberConverterVersion);
        if (MemberConverterCache.TryGetValue((type, member), out var cached) && cached.Version == version)
        {
            converter = cached.Converter;
            return converter != null;
        }

        IBinaryMemberConverter? found = null;
        var snapshot = memberConverters;   // 스냅샷 1회 → 핫루프에서 volatile 읽기 생략
        for (var i = 0; i < snapshot.Length; i++)
        {
            // First match in registration order wins; later converters are not consulted even if
            // they could also convert the member.
            if (snapshot[i].CanConvert(type, member))
            {
                found = snapshot[i];
                break;
            }
        }

        // The entry is stamped with the version read before the scan; if a registration raises the
        // generation meanwhile, the stamp no longer matches and the next call rescans.
        MemberConverterCache[(type, member)] = (version, found);
        converter = found;
        return found != null;
    }

    /// <summary>
    /// Yields index tuples for arrays of rank 1 to 4 in row-major order, last index changing
    /// fastest; any other rank yields nothing, and a zero-length dimension yields no tuples.
    /// </summary>
    public static IEnumerable<int[]> Indices(Array array)
    {
        return array.Rank switch
        {
            1 => Indices(array.GetLength(0)),
            2 => Indices(array.GetLength(0), array.GetLength(1)),
            3 => Indices(array.GetLength(0), array.GetLength(1), array.GetLength(2)),
            4 => Indices(array.GetLength(0), array.GetLength(1), array.GetLength(2), array.GetLength(3)),
            _ => [],
        };
    }

    public static IEnumerable<int[]> Indices(int s1)
    {
        for (var i1 = 0; i1 < s1; i1++)
            yield return [i1];
    }

    /// <summary>
    /// For sizes 2 and 3 this yields [0,0], [0,1], [0,2], [1,0], [1,1], [1,2]. Each tuple is a new
    /// array, so callers may keep it.
    /// </summary>
    public static IEnumerable<int[]> Indices(int s1, int s2)
    {
        for (var i1 = 0; i1 < s1; i1++)
            for (var i2 = 0; i2 < s2; i2++)
                yield return [i1, i2];
    }

    public static IEnumerable<int[]> Indices(int s1, int s2, int s3)
    {
        for (var i1 = 0; i1 < s1; i1++)
            for (var i2 = 0; i2 < s2; i2++)
                for (var i3 = 0; i3 < s3; i3++)
                    yield return [i1, i2, i3];
    }

    public static IEnumerable<int[]> Indices(int s1, int s2, int s3, int s4)
    {
        for (var i1 = 0; i1 < s1; i1++)
            for (var i2 = 0; i2 < s2; i2++)
                for (var i3 = 0; i3 < s3; i3++)
                    for (var i4 = 0; i4 < s4; i4++)
                        yield return [i1, i2, i3, i4];
    }

    /// <summary>
    /// Creates one instance per type through its parameterless constructor and caches it; a type
    /// that fails with one of the listed exceptions caches null, so construction is not retried.
    /// Other exceptions propagate and nothing is cached. GetOrAdd may run the factory more than
    /// once under contention, but only one result is stored.
    /// </summary>
    public static object? InstanceOf(Type type) =>
        InstanceCache.GetOrAdd(type, static t =>
        {
            try { return Activator.CreateInstance(t); }
            catch (Exception ex) when (ex is MissingMethodException or MemberAccessException
                                            or TypeLoadException or TargetInvocationException) { return null; }
        });

    /// <summary>
    /// Nullable&lt;T&gt; is unwrapped first, so int? counts as int. A type qualifies when the
    /// runtime marks it primitive or a type converter is registered for it; enums do not qualify
    /// here and callers test IsEnum separately.
    /// </summary>
    internal static bool IsSerializablePrimitive(Type type)
    {
        type = Unwrap(type);

        return type is not null &&
               (type.IsPrimitive || Converters.ContainsKey(type));
    }

    /// <summary>
    /// Returns T for Nullable&lt;T&gt;, the type itself otherwise, and null for null.
    /// </summary>
    internal static Type? Unwrap(Type? type)
        => type is null ? null : Nullable.GetUnderlyingType(type) ?? type;

    /// <summary>
    /// Bytes needed to move offset up to the next multiple of align. Offset 6 with align 4 gives (4
    /// - 2) % 4 = 2; offset 8 gives (4 - 0) % 4 = 0. Align of 0 or 1 never pads.
    /// </summary>
    internal static int ComputePadding(int offset, int align)
        => align > 1 ? (align - offset % align) % align : 0;

    /// <summary>
    /// Fixed wire size of a primitive, enum or converter-backed type, with Nullable unwrapped. char
    /// and bool count as one byte, matching how WriteBytes writes them. Returns 0 when no fixed
    /// size is known, which callers treat as unknown rather than empty.
    /// </summary>
    internal static int GetSize(Type type)
    {
        type = Unwrap(type);

        // Enums take the size of their underlying integer type, so an enum backed by short is 2
        // bytes.
        if (type.IsEnum) return GetSize(Enum.GetUnderlyingType(type));

        var fixedSize = type switch
        {
            _ when type == typeof(byte) || type == typeof(sbyte) || type == typeof(char) || type == typeof(bool) => 1,
            _ when type == typeof(short) || type == typeof(ushort) => 2,
            _ when type == typeof(int) || type == typeof(uint) || type == typeof(float) => 4,
            _ when type == typeof(long) || type == typeof(ulong) || type == typeof(double) => 8,
            _ => 0
        };
        if (fixedSize != 0)
            return fixedSize;

        if (Converters.TryGetValue(type, out var converter))
            return converter.Size;

        return 0;
    }

    /// <summary>
    /// Natural alignment of a type: the largest primitive or converter size found among its
    /// members, cached per generation. For a type with byte, int and long members it is 8.
    /// </summary>
    public static int GetAlign(Type type)
    {
        if (type is null) return 0;
        var generation = Volatile.Read(ref memberConverterVersion);
        return TypeAlignments.GetOrAdd((type, generation), static key =>
        {
            return CalculateAlign(key.Item1, 0);
        });
    }

    /// <summary>
    /// Returns the padding needed before a value of this type at currentPosition, together with its
    /// size. With align 0 and isDefaultAlign false the effective alignment is 1, so nothing is
    /// padded. An int at position 5 with align 4 gives typeAlign 4 and padding (4 - 1) % 4 = 3,
    /// returning (3, 4).
    /// </summary>
    public static (int Padding, int Size) GetAlign(
        Type type,
        int currentPosition,
        int align = 0,
        bool isDefaultAlign = false)
    {
        ArgumentNullException.ThrowIfNull(type, nameof(type));

        if (currentPosition < 0)
            throw new ArgumentException("Position cannot be negative", nameof(currentPosition));

        var typeSize = GetSize(type);

        var effectiveAlign = align;

        if (align < 0)
        {
            throw new ArgumentException("Alignment cannot be negative", nameof(align));
        }

        if (align == 0)
        {
            effectiveAlign = isDefaultAlign ? typeSize : 1;
        }

        // 이 타입의 정렬은 size와 align 중 작은 값이다.
        var typeAlign = Math.Min(typeSize, effectiveAlign);

        // 패딩은 정렬이 필요할 때(typeAlign>1)만 계산한다.
        return (typeAlign > 1 ? ComputePadding(currentPosition, typeAlign) : 0, typeSize);
    }

    public static int CalculateAlign(Type type, int max) => CalculateAlignCore(type, max, null);

    /// <summary>
    /// Returns the larger of max and the largest member alignment found by recursing through
    /// serializable members. The visited set is shared across the whole walk.
    /// </summary>
    private static int CalculateAlignCore(Type? type, int max, HashSet<Type>? visited)
    {
        if (type is null) return max;
        var generation = Volatile.Read(ref memberConverterVersion);
        // Only entries stored by GetAlign are found here; this method does not write to the cache
        // itself.
        if (TypeAlignments.TryGetValue((type, generation), out var cached))
            return Math.Max(max, cached);

        if (IsSerializablePrimitive(type))
            return Math.Max(max, GetSize(type));

        // An array aligns like its element type, so int[] contributes 4.
        if (type.IsArray)
            return Math.Max(max, GetAlign(type.GetElementType()));

        // 순환 참조 방지: visited 중복이면 진입하지 않는다(구조체 서브객체 상호참조 등).
        visited ??= [];
        // A type seen before is skipped rather than failing, unlike SizeOfType, and visited
        // entries are never removed. Skipping a repeated sibling type is harmless because its
        // alignment is already folded into max.
        if (!visited.Add(type)) return max;
        foreach (var member in BinarySerializer.GetSerializableMembers(type))
        {
            var mType = member.GetActualType();

            if (mType is null) continue;

            var candidate = CalculateAlignCore(mType, max, visited);
            max = Math.Max(max, candidate);
        }

        return max;
    }

    /// <summary>
    /// Looks for MarshalAs(SizeConst) on a Type, FieldInfo or PropertyInfo. When found and the
    /// element size is known, sets typeSize to SizeConst times element size and returns true;
    /// otherwise returns false with typeSize unchanged. Other objects never carry the attribute and
    /// always return false.
    /// </summary>
    public static bool CheckMarshalAs(object? source, int align, bool isDefaultAlign, ref int typeSize)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // 1) 계산식이 오버플로 하면 조용한 절단 대신 명시적 계약 위반 예외
        // 2) CalculateFieldSize가 0을 반환하면 '추가할 것이 없음' = MarshalAs 아님 으로 폴백(typeSize 변경 없음)

        if (!MarshalAsCache.TryGetValue(source, out var info))
        {
            // MarshalAs 조회(리플렉션)는 캐시 미스 때만 1회 수행한다.
            var (marshalAs, fieldType) = source switch
            {
                Type t => (t.GetCustomAttributes<MarshalAsAttribute>(true).FirstOrDefault(), t),
                FieldInfo field => (field.GetCustomAttributes<MarshalAsAttribute>(true).FirstOrDefault(), field.FieldType),
                PropertyInfo p => (p.GetCustomAttributes<MarshalAsAttribute>(true).FirstOrDefault(), p.PropertyType),
                _ => ((MarshalAsAttribute?)null, source.GetType())
            };

            var sizeConst = marshalAs?.SizeConst ?? 0;
            // Lookups without a usable SizeConst are not cached, so the attribute query is
            // repeated on every call for such members.
            if (sizeConst <= 0)
                return false;

            info = new MarshalAsInfo(sizeConst, fieldType);
            // TryAdd tolerates concurrent callers that computed the same info; whichever stores
            // first is kept.
            MarshalAsCache.TryAdd(source, info);
        }

        // string: 선언 타입의 CharSet에 따른 문자 폭을 요소 크기로 쓴다(FieldSizeCache에 넣지 않는다).
        // 그 외: 요소 타입의 크기를 FieldSizeCache에 캐시한다.
        int elementSize;
        if (info.FieldType == typeof(string))
        {
            // String element width comes from the declaring type's CharSet: 2 for Unicode, 1
            // otherwise. A Type source has no declaring type to check here and uses 1.
            elementSize = source is MemberInfo strMember ? GetStringCharWidth(strMember) : 1;
        }
        else
        {
            // The element size depends on alignment settings and on registered converters, so all
            // of them plus the generation form the cache key.
            var typeKey = (info.FieldType, align, isDefaultAlign, Volatile.Read(ref memberConverterVersion));

            if (!FieldSizeCache.TryGetValue(typeKey, out elementSize))
            {
                elementSize = CalculateFieldSize(info.FieldType, align, isDefaultAlign);

                // Zero means the element size is unknown, for example a non-array type; the member
                // then falls back to normal sizing. Failures are not cached.
                if (elementSize <= 0)
                    return false;

                FieldSizeCache.TryAdd(typeKey, elementSize);
            }
        }

        // Computed in long so a large SizeConst cannot silently wrap. A Unicode string with
        // SizeConst 16 gives 16 * 2 = 32; an int[] with SizeConst 4 gives 16.
        var total = (long)info.SizeConst * elementSize;

        if (total > int.MaxValue)
            throw new InvalidOperationException($"MarshalAs SizeConst({info.SizeConst}) * 요소 크기({elementSize})가 int 범위를 초과합니다.");

        typeSize = (int)total;

        return true;
    }

    // 문자열 요소 바이트 폭(1=기본 ANSI, 2=CharSet.Unicode). Size 추정(컨버터)과 쓰기 경로(StringConverter)가 공유해 일관성을 유지한다.
    internal static int GetStringCharWidth(MemberInfo member)
        => member.DeclaringType?.StructLayoutAttribute?.CharSet == CharSet.Unicode ? sizeof(char) : 1;

    /// <summary>
    /// Size of one element of a MarshalAs array: the primitive or enum size when fixed, else the
    /// padded layout size of the element struct. Non-array types return 0.
    /// </summary>
    private static int CalculateFieldSize(Type fieldType, int align, bool isDefaultAlign)
    {
        if (fieldType == typeof(string))
            // 기본(ANSI, 1바이트)으로 추정한다. 실제 문자 폭은 CheckMarshalAs가 반영한다.
            return GetSize(typeof(byte));

        var elementType = fieldType.GetElementType();
        if (elementType is null)
            return 0;

        if (IsSerializablePrimitive(elementType) || elementType.IsEnum)
            return GetSize(elementType);

        // The element type is laid out from offset 0 including its end padding, so the result is
        // the per-element stride.
        var offset = 0;
        SizeOfType(elementType, align, isDefaultAlign, ref offset, null);
        return offset;
    }

    /// <summary>
    /// Adds the size of a live object to size, using runtime values. This lets members with no
    /// fixed size, such as non-MarshalAs arrays, be measured from their actual contents. A null
    /// source adds nothing.
    /// </summary>
    public static void SizeOf(object? source, int align, bool isDefaultAlign, ref int size)
    {
        if (source is null) return;

        var type = source.GetType();

        if (IsSerializablePrimitive(type) || type.IsEnum)
        {
            // isDefaultAlign is not forwarded, so with align 0 the effective alignment is 1 and no
            // padding is added here.
            var (padding, len) = GetAlign(type, size, align);

            size += padding + len;
            return;
        }

        if (source is Array array)
        {
            var elementType = type.GetElementType()!;

            if (IsSerializablePrimitive(elementType))
            {
                // Primitive arrays are padded once to element alignment and then counted as Length
                // * elementSize. An int[3] at offset 2 with align 4 adds 2 padding and 12 bytes,
                // ending at 16.
                var (padding, elementSize) = GetAlign(elementType, size, align);

                size += padding + (elementSize * array.Length);
                return;
            }

            // Arrays of structs or other objects are measured element by element, each with its
            // own padding.
            foreach (var indices in Indices(array))
                SizeOf(array.GetValue(indices), align, isDefaultAlign, ref size);
        }
        else
        {
            // In default mode the structure is aligned to its largest member alignment, which also
            // sets its leading and end padding.
            if (isDefaultAlign)
                align = GetAlign(type);

            size += ComputePadding(size, align);

            var typeSize = 0;
            // A MarshalAs(SizeConst) on the type itself adds its fixed block before the members
            // are added.
            if (CheckMarshalAs(type, align, isDefaultAlign, ref typeSize))
                size += typeSize;

            foreach (var member in BinarySerializer.GetSerializableMembers(type))
            {
                var mType = member.GetActualType();

                // 멤버 전용 컨버터(SerializeMemberRule 경유)가 등록돼 있으면 해당 규칙으로 계산
                if (TryGetMemberConverter(mType!, member, out var memberConverter))
                {
                    // The member converter advances size by itself, including any padding it
                    // applies; the member's value is not read.
                    memberConverter!.SizeOf(mType, member, align, isDefaultAlign, ref size);
                    continue;
                }

                // 멤버 자체에 MarshalAs(SizeConst)가 있으면 고정 길이로 계산한다.
                var memberTypeSize = 0;
                if (CheckMarshalAs(member, align, isDefaultAlign, ref memberTypeSize))
                {
                    // 패딩은 요소 크기 기준: string은 바이트 폭(CharSet), 배열은 요소 크기.
                    var elem = mType == typeof(string)
                        ? GetStringCharWidth(member)
                        : GetSize(mType!.IsArray ? mType.GetElementType()! : mType);
                    // When the element size is unknown, the whole block size is used as the
                    // padding base, capped by align. For an int[] with SizeConst 8 at offset 2 and
                    // align 8, elem is 4, so padding is min(4, 8) = 4 - 2 = 2, and 32 bytes
                    // follow.
                    if (elem <= 0) elem = memberTypeSize; // 폴백
                    var mPad = ComputePadding(size, Math.Min(elem, align));
                    size += mPad;

                    size += memberTypeSize;
                    continue;
                }

                var obj = member.GetValue(source);

                // A null member of a fixed-size type still takes its padded slot, so the size does
                // not depend on whether the value is set. A null member without a fixed size adds
                // nothing in the recursive call.
                if (obj is null && GetSize(mType!) > 0)
                {
                    var (padding, val) = GetAlign(mType!, size, align);

                    size += padding + val;
                    continue;
                }

                SizeOf(obj, align, isDefaultAlign, ref size);
            }

            // End padding rounds the structure up to its alignment so that consecutive instances
            // stay aligned.
            size += ComputePadding(size, align);
        }
    }

    /// <summary>
    /// 지정된 타입과 최상위 정렬(<paramref name="align"/>)이 적용된 상태로 메모리에 배치될 때의 실제 크기를 계산합니다.
    /// <para>
    /// 필드 간 패딩(Padding) 오차를 방지하기 위해 누적 버퍼 <c>size</c>를 유지하며 각 멤버의 포워드 패딩을 정확히 적용합니다.
    /// </para>
    /// </summary>
    /// <param name="type">크기를 계산할 대상 타입. <c>null</c>이면 <c>0</c>을 반환합니다.</param>
    /// <param name="align">최상위 정렬 기준. <c>0</c>이면 타입의 기본 정렬을 사용합니다.</param>
    /// <returns>해당 타입이 메모리에 점유하는 바이트 수.</returns>
    public static int SizeOf(Type? type, int align = 0)
    {
        if (type is null) return 0;
        var generation = Volatile.Read(ref memberConverterVersion);
        // Cached per type, requested alignment and generation. Align 0 selects default alignment
        // mode for the whole walk.
        return SizeCache.GetOrAdd((type, align, generation), static key =>
        {
            var sizeOfType = key.ObjType;
            var objAlign = key.Align;
            var size = 0;

            try
            {
                // Type-based sizing throws NotSupportedException for strings, arrays without
                // SizeConst and recursive types.
                SizeOfType(sizeOfType, objAlign, objAlign == 0, ref size, null);
            }
            catch (NotSupportedException)
            {
                // 타입 기반으로 계산할 수 없으면 기본 생성자로 만든 인스턴스로 계산하고,
                // 인스턴스를 만들 수 없으면 예외를 그대로 던진다.
                var probe = CreateSizeProbe(sizeOfType);
                // The bare throw rethrows the original NotSupportedException when no probe
                // instance can be built.
                if (probe is null)
                    throw;
                size = 0;
                SizeOf(probe, objAlign, objAlign == 0, ref size);
            }
            // 루트 패딩을 크기에 포함시킨다.
            if (objAlign == 0)
                size += ComputePadding(size, GetAlign(sizeOfType));

            return size;
        });
    }

    /// <summary>
    /// Builds an instance only when the type is concrete and has a public parameterless
    /// constructor; constructor failures of the listed kinds return null instead of throwing.
    /// </summary>
    private static object? CreateSizeProbe(Type type)
    {
        if (type.IsAbstract || type.IsInterface || type.GetConstructor(Type.EmptyTypes) is null)
            return null;

        try
        {
            return Activator.CreateInstance(type);
        }
        catch (Exception ex) when (ex is MissingMethodException or TargetInvocationException or MemberAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Type-only counterpart of the object SizeOf: it never reads values, so any member without a
    /// fixed size must have a member converter or MarshalAs(SizeConst), or a NotSupportedException
    /// is thrown.
    /// </summary>
    private static void SizeOfType(Type type, int align, bool isDefaultAlign, ref int size, HashSet<Type>? visited)
    {
        type = Unwrap(type)!;

        if (IsSerializablePrimitive(type) || type.IsEnum)
        {
            // Passing false means align 0 gives no padding for a bare primitive; callers in
            // default mode have already replaced align with the containing type's alignment.
            var (padding, len) = GetAlign(type, size, align, false);
            size += padding + len;
            return;
        }

        // 문자열/배열은 MarshalAs(SizeConst) 없이 타입만으로 크기를 알 수 없으므로 명시적 예외를 던진다.
        if (type == typeof(string) || type.IsArray)
            throw new NotSupportedException(
                $"'{type}'은 MarshalAs(SizeConst) 없이 타입 기반 크기를 계산할 수 없습니다.");

        // 순환 참조 방지: visited 중복이면 진입하지 않는다(구조체 서브객체 상호참조 등으로 인한 무한 재귀·스택 고갈 차단).
        // 해제는 성공 경로에서만 수행한다.
        visited ??= [];
        // Visited holds only the types on the current recursion path, so a struct appearing twice
        // as sibling members is allowed; only a type that contains itself, directly or indirectly,
        // throws.
        if (!visited.Add(type))
            throw new NotSupportedException($"순환 참조 타입 '{type}'은 직렬화할 수 없습니다.");

        if (isDefaultAlign)
            align = GetAlign(type);

        size += ComputePadding(size, align);
        
        foreach (var member in BinarySerializer.GetSerializableMembers(type))
        {
            var mType = member.GetActualType();
            var memberTypeSize = 0;

            // 멤버 전용 컨버터(SerializeMemberRule 경유)가 등록돼 있으면 해당 규칙으로 계산
            if (TryGetMemberConverter(mType!, member, out var memberConverter))
            {
                memberConverter!.SizeOf(mType, member, align, isDefaultAlign, ref size);
                continue;
            }

            // 멤버 자체에 MarshalAs(SizeConst)가 있으면 고정 길이로 계산한다.
            if (CheckMarshalAs(member, align, isDefaultAlign, ref memberTypeSize))
            {
                // 패딩은 요소 크기 기준: string은 바이트 폭(CharSet), 배열은 요소 크기.
                var elem = mType == typeof(string)
                    ? GetStringCharWidth(member)
                    : GetSize(mType!.IsArray ? mType.GetElementType()! : mType);
                if (elem <= 0) elem = memberTypeSize; // 폴백
                size += ComputePadding(size, Math.Min(elem, align));
                size += memberTypeSize;
                continue;
            }

            // Nested structs recurse with the same align and the shared visited set, so their
            // padding is computed against the running offset of the outer type.
            SizeOfType(mType!, align, isDefaultAlign, ref size, visited);
        }

        // 끝 패딩
        size += ComputePadding(size, align);
        // Removing the type on the way out keeps visited limited to ancestors; on a throw it is
        // left behind, but the set belongs to a single top-level call.
        visited.Remove(type);
    }

    /// <summary>
    /// Sizes a boxed value by its runtime type, so a boxed enum resolves through its underlying
    /// type.
    /// </summary>
    private static int GetSize(object source) => GetSize(source.GetType());
        
    /// <summary>
    /// Writes one primitive, enum or converter-backed value and returns the bytes written. A value
    /// that WriteBytes cannot handle writes 0 bytes and advances nothing.
    /// </summary>
    internal static int WriteBytes(IBufferWriter<byte> writer, object source, bool isLittleEndian)
    {
        if (source is null)
            return 0;

        var size = GetSize(source);
        var span = writer.GetSpan(size);
        var len = WriteBytes(span, source);

        // The written bytes are reversed as a single unit of len bytes, so a 4-byte int is fully
        // reversed and a converter value is reversed end to end.
        if (!isLittleEndian)
            Ordering(span[..len], 0, len);

        writer.Advance(len);
        return len;
    }

    /// <summary>
    /// Writes the encoded string. With sizeConst, exactly sizeConst bytes are written: longer
    /// encodings are cut, shorter ones are zero-padded. Without it, exactly the encoded byte count
    /// is written. Returns the bytes advanced.
    /// </summary>
    internal static int WriteString(IBufferWriter<byte> writer, string str, Encoding encoding, int? sizeConst = default)
    {
        ArgumentNullException.ThrowIfNull(writer, nameof(writer));
        ArgumentNullException.ThrowIfNull(str, nameof(str));
        ArgumentNullException.ThrowIfNull(encoding, nameof(encoding));
        if (sizeConst.HasValue && sizeConst < 0)
            throw new ArgumentOutOfRangeException(nameof(sizeConst));

        var byteCount = encoding.GetByteCount(str);
        var writeSize = sizeConst ?? byteCount;

        var span = writer.GetSpan(writeSize);

        if (sizeConst.HasValue && byteCount != sizeConst.Value)
        {
            // Truncation is by bytes, not characters. With UTF-8, "abcd" and sizeConst 2 writes
            // "ab".
            if (byteCount > sizeConst.Value)
                encoding.GetBytes(str).AsSpan(0, sizeConst.Value).CopyTo(span);
            else
            {
                // With UTF-8, "abc" and sizeConst 5 encodes 3 bytes, then clears the last 2.
                var encoded = encoding.GetBytes(str.AsSpan(), span); // 실제 인코딩 크기
                var padLength = writeSize - encoded;
                span.Slice(encoded, padLength).Clear(); // 나머지 padding은 0으로 초기화
            }
        }
        else
            encoding.GetBytes(str.AsSpan(), span);

        writer.Advance(writeSize);

        return writeSize;
    }

    /// <summary>
    /// Writes every element into a fixed slot of GetSize(elemType) bytes, with total = Length *
    /// elementSize. A null or empty array writes nothing and returns 0.
    /// </summary>
    internal static int WriteArray(IBufferWriter<byte> writer, Array? array, Type elemType, bool isLittleEndian)
    {
        if (array is null || array.Length == 0)
            return 0;

        var elementSize = GetSize(elemType);
        var total = array.Length * elementSize;
        var span = writer.GetSpan(total);

        // Converter types are written one element at a time in Indices order; a null element
        // becomes a zeroed slot so later elements keep their offsets.
        if (Converters.TryGetValue(elemType, out var converter))
        {
            var offset = 0;
            foreach (var indices in Indices(array))
            {
                var item = array.GetValue(indices);
                if (item != null)
                    converter.Write(span.Slice(offset, elementSize), item);
                else
                    span.Slice(offset, elementSize).Clear(); // null 요소는 고정 크기 슬롯을 0으로 채운다

                offset += elementSize;
            }

            // Each element is reversed as one unit of elementSize bytes.
            if (!isLittleEndian)
                Ordering(span[..total], 0, elementSize);

            writer.Advance(total);
            return total;
        }

        // 다차원 배열은 BlockCopy(linear index)로 평탄화
        if (array.Rank > 1)
        {
            // Chars are one byte on the wire, so they are converted one at a time instead of
            // copying their 2-byte memory form.
            if (elemType == typeof(char))
            {
                var idx = 0;
                foreach (var indices in Indices(array))
                    span[idx++] = Convert.ToByte((char)array.GetValue(indices)!);
            }
            else
            {
                // Buffer.BlockCopy copies the array's memory in row-major order, matching the
                // Indices order used by the char branch.
                var temp = ArrayPool<byte>.Shared.Rent(total);
                try
                {
                    Buffer.BlockCopy(array, 0, temp, 0, total);
                    temp.AsSpan(0, total).CopyTo(span);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(temp, false);
                }
            }

            if (!isLittleEndian)
                Ordering(span[..total], 0, elementSize);

            writer.Advance(total);
            return total;
        }

        // 1차원 배열(형식별 바이트 뷰 → AsBytes)
        var buffer = elemType switch
        {
            _ when elemType == typeof(byte) =>
                ((byte[])array).AsSpan(),
            _ when elemType == typeof(sbyte) =>
                MemoryMarshal.AsBytes(((sbyte[])array).AsSpan()),
            _ when elemType == typeof(char) =>
                ConvertCharsToBytes((char[])array).AsSpan(),
            _ when elemType == typeof(bool) =>
                MemoryMarshal.AsBytes(((bool[])array).AsSpan()),
            _ when elemType == typeof(short) =>
                MemoryMarshal.AsBytes(((short[])array).AsSpan()),
            _ when elemType == typeof(ushort) =>
                MemoryMarshal.AsBytes(((ushort[])array).AsSpan()),
            _ when elemType == typeof(int) =>
                MemoryMarshal.AsBytes(((int[])array).AsSpan()),
            _ when elemType == typeof(uint) =>
                MemoryMarshal.AsBytes(((uint[])array).AsSpan()),
            _ when elemType == typeof(float) =>
                MemoryMarshal.AsBytes(((float[])array).AsSpan()),
            _ when elemType == typeof(long) =>
                MemoryMarshal.AsBytes(((long[])array).AsSpan()),
            _ when elemType == typeof(ulong) =>
                MemoryMarshal.AsBytes(((ulong[])array).AsSpan()),
            _ when elemType == typeof(double) =>
                MemoryMarshal.AsBytes(((double[])array).AsSpan()),
            _ => throw new ArgumentException($"Unsupported element type: {elemType}")
        };

        // Each branch views the array's memory as bytes; chars go through ConvertCharsToBytes so
        // each becomes one byte, matching elementSize 1.
        buffer.CopyTo(span);

        if (!isLittleEndian)
            Ordering(span[..total], 0, elementSize);

        writer.Advance(total);
        return total;
    }

    /// <summary>
    /// Each char becomes one byte; Convert.ToByte throws OverflowException for chars above 255.
    /// </summary>
    private static byte[] ConvertCharsToBytes(char[] chars)
    {
        var bytes = new byte[chars.Length];
        for (var i = 0; i < chars.Length; i++)
            bytes[i] = Convert.ToByte(chars[i]);

        return bytes;
    }

    /// <summary>
    /// Dispatches on the runtime type and returns the bytes written, or 0 when the span is too
    /// short or the type is unknown. Multi-byte values are written in memory order; callers reverse
    /// them afterwards when needed.
    /// </summary>
    private static int WriteBytes(Span<byte> span, object? value)
    {
        return value switch
        {
            Enum e => WriteEnumBytes(span, e),
            byte byteValue => WriteSimpleValue(span, byteValue),
            sbyte sbyteValue => WriteSimpleValue(span, (byte)sbyteValue),
            char charValue => WriteSimpleValue(span, Convert.ToByte(charValue)),
            bool boolValue => WriteSimpleValue(span, (byte)(boolValue ? 1 : 0)),
            short shortValue => WritePrimitiveBytes(span, shortValue),
            ushort ushortValue => WritePrimitiveBytes(span, ushortValue),
            int intValue => WritePrimitiveBytes(span, intValue),
            uint uintValue => WritePrimitiveBytes(span, uintValue),
            long longValue => WritePrimitiveBytes(span, longValue),
            ulong ulongValue => WritePrimitiveBytes(span, ulongValue),
            float floatValue => WritePrimitiveBytes(span, floatValue),
            double doubleValue => WritePrimitiveBytes(span, doubleValue),
            _ => WriteConverterValue(span, value!) // 마지막에 타입변환기 시도
        };
    }

    /// <summary>
    /// Requires a converter for the exact runtime type and room for its full Size; the converter
    /// always receives a slice of exactly Size bytes.
    /// </summary>
    private static int WriteConverterValue(Span<byte> span, object value)
    {
        if (!Converters.TryGetValue(value.GetType(), out var converter) || span.Length < converter.Size)
            return 0;

        converter.Write(span.Slice(0, converter.Size), value);
        return converter.Size;
    }

    private static int WriteSimpleValue(Span<byte> span, byte value)
    {
        if (span.Length < 1) return 0;
        span[0] = value;
        return 1;
    }

    /// <summary>
    /// Writes the value's raw memory, unaligned, in the machine's byte order, and returns its size,
    /// or 0 if it does not fit.
    /// </summary>
    private static int WritePrimitiveBytes<T>(Span<byte> span, T value) where T : struct
    {
        var size = Unsafe.SizeOf<T>();
        if (span.Length < size)
            return 0;

        Unsafe.WriteUnaligned(ref span[0], value);
        return size;
    }

    /// <summary>
    /// Unboxes the enum to its underlying type and writes it like that primitive, so the enum size
    /// matches GetSize. Underlying types not listed write 0 bytes.
    /// </summary>
    private static int WriteEnumBytes(Span<byte> span, object source)
    {
        var underlyingType = Enum.GetUnderlyingType(source.GetType());
        return Type.GetTypeCode(underlyingType) switch
        {
            TypeCode.Byte => WriteSimpleValue(span, (byte)source),
            TypeCode.SByte => WriteSimpleValue(span, unchecked((byte)(sbyte)source)),
            TypeCode.Char => WriteSimpleValue(span, Convert.ToByte((char)source)),
            TypeCode.Boolean => WriteSimpleValue(span, (byte)((bool)source ? 1 : 0)),
            TypeCode.Int16 => WritePrimitiveBytes(span, (short)source),
            TypeCode.UInt16 => WritePrimitiveBytes(span, (ushort)source),
            TypeCode.Int32 => WritePrimitiveBytes(span, (int)source),
            TypeCode.UInt32 => WritePrimitiveBytes(span, (uint)source),
            TypeCode.Int64 => WritePrimitiveBytes(span, (long)source),
            TypeCode.UInt64 => WritePrimitiveBytes(span, (ulong)source),
            TypeCode.Single => WritePrimitiveBytes(span, (float)source),
            TypeCode.Double => WritePrimitiveBytes(span, (double)source),
            TypeCode.DateTime => WritePrimitiveBytes(span, (DateTime)source),
            TypeCode.Decimal => WritePrimitiveBytes(span, (decimal)source),
            _ => 0
        };
    }

    /// <summary>
    /// The span length must be a multiple of the unit; Ordering slices it to whole units before
    /// calling the ReverseBytes helpers.
    /// </summary>
    private static void ReverseBytes2(Span<byte> span)
    {
        for (var i = 0; i < span.Length; i += 2)
            (span[i], span[i + 1]) = (span[i + 1], span[i]);
    }

    private static void ReverseBytes4(Span<byte> span)
    {
        for (var i = 0; i < span.Length; i += 4)
        {
            (span[i], span[i + 3]) = (span[i + 3], span[i]);
            (span[i + 1], span[i + 2]) = (span[i + 2], span[i + 1]);
        }
    }

    private static void ReverseBytes8(Span<byte> span)
    {
        for (var i = 0; i < span.Length; i += 8)
        {
            span.Slice(i, 8).Reverse();
        }
    }

    /// <summary>
    /// Reverses each of totalUnits units of the given size starting at offset. Units of 8 bytes or
    /// more use Span.Reverse on little-endian hosts; the manual swap covers the other cases.
    /// </summary>
    private static void ReverseBytes(Span<byte> buf, int offset, int totalUnits, int unit)
    {
        var half = unit / 2;
        for (var unitIdx = 0; unitIdx < totalUnits; unitIdx++)
        {
            var pos = offset + unitIdx * unit;
            if (unit >= 8 && BitConverter.IsLittleEndian)
                buf.Slice(pos, unit).Reverse();
            else
                for (var i = 0; i < half; i++)
                    (buf[pos + i], buf[pos + unit - 1 - i]) = (
                        buf[pos + unit - 1 - i], buf[pos + i]);
        }
    }

    /// <summary>
    /// Reverses the trailing bytes that do not fill a whole unit as one group.
    /// </summary>
    private static void ReverseRemaining(Span<byte> buf, int startPos, int remaining)
    {
        for (int half = remaining / 2, i = 0; i < half; i++)
            (buf[startPos + i], buf[startPos + remaining - 1 - i]) = (
                buf[startPos + remaining - 1 - i], buf[startPos + i]);
    }

    /// <summary>
    /// Copies the sequence from offset to its end into a new array and, when big-endian output is
    /// requested, reverses it in place in units of unit bytes. An offset below 0 or beyond Length
    /// throws.
    /// </summary>
    public static byte[] Ordering(
        this IByteSequence sequence,
        int offset,
        int unit,
        bool isLittleEndian)
    {
        var length = sequence.Length - offset;

        if (offset < 0 || length < 0)
            throw new ArgumentOutOfRangeException(nameof(offset));

        var buffer = new byte[length];
        sequence.Slice(offset, length).CopyTo(buffer);
        if (!isLittleEndian && unit > 1 && buffer.Length > 1)
            buffer.AsSpan().Ordering(0, unit);

        return buffer;
    }

    public static byte[] Ordering(
        this Memory<byte> memory,
        int offset,
        int unit,
        bool isLittleEndian)
        => Ordering(new MemoryByteSequence(memory), offset, unit, isLittleEndian);

    public static byte[] Ordering(
        this ReadOnlySequence<byte> sequence,
        int offset,
        int unit,
        bool isLittleEndian)
        => Ordering(new SequenceByteSequence(sequence), offset, unit, isLittleEndian);

    /// <summary>
    /// Reverses every whole unit of buf from offset onward; a unit of 0 or 1 changes nothing. With
    /// 10 bytes and unit 4, two 4-byte units are reversed and the last 2 bytes are swapped.
    /// </summary>
    internal static void Ordering(this Span<byte> buf, int offset, int unit)
    {
        if (unit <= 1) return;
        if (offset < 0 || offset > buf.Length)
            throw new ArgumentOutOfRangeException(nameof(offset));

        var work = buf[offset..];
        var units = work.Length / unit;
        switch (unit)
        {
            case 2: ReverseBytes2(work[..(units * 2)]); break;
            case 4: ReverseBytes4(work[..(units * 4)]); break;
            case 8: ReverseBytes8(work[..(units * 8)]); break;
            // Unit sizes other than 2, 4 and 8 go through the general loop.
            default: ReverseBytes(work, 0, units, unit); break;
        }

        // A single leftover byte needs no swap, so only a remainder of 2 or more is reversed.
        var remaining = work.Length % unit;
        if (remaining > 1)
            ReverseRemaining(work, units * unit, remaining);
    }

    /// <summary>
    /// Writes padding zero bytes and returns the count; zero or negative padding writes nothing and
    /// returns 0.
    /// </summary>
    public static int UpdatePadding(IBufferWriter<byte> buffer, int padding)
    {
        if (padding <= 0)
            return 0;

        var span = buffer.GetSpan(padding);
        span[..padding].Clear();
        buffer.Advance(padding);

        return padding;
    }
}
