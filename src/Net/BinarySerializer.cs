/*
 * Maps objects to fixed-size binary layouts by reflection and back. Both directions walk public
 * fields and readable non-indexed properties in base-to-derived order, fields before properties.
 * Decoding requires the buffer length to equal BinaryUtil.SizeOf for the type, then fills an
 * existing or newly created instance member by member, advancing one shared ref offset. Encoding
 * mirrors that walk, writing padding and value bytes to an IBufferWriter while advancing a running
 * position, so both sides must agree on member order, sizes and padding. An align of 0 lets each
 * composite type use its own alignment from BinaryUtil.GetAlign; member lists are cached per type.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using System.Text;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// Binary 직렬화 구현.
    /// 리플렉션 기반 + IBufferWriter 기반 제로 카피 인코딩.
    /// </summary>
    public class BinarySerializer : IBinarySerializer
    {
        /// <summary>
        /// Shared by every instance; decode and encode failures are logged here and reported to
        /// callers as false rather than thrown.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger logger =
            Common.DefaultLoggerFactory.CreateLogger<BinarySerializer>();

        /// <summary>
        /// 전역 문자열 인코딩.
        /// </summary>
        public static Encoding Encoding { get; set; } = Encoding.UTF8;

        /// <summary>
        /// Zero means each composite type aligns by its own BinaryUtil.GetAlign value; otherwise
        /// this power of two caps the padding before every value.
        /// </summary>
        private readonly int align;
        private readonly bool isLittleEndian;

        public BinarySerializer(int align = 0, bool isLittleEndian = true)
        {
            // A power of two has one set bit, so align & (align - 1) clears it to zero: 8 & 7 is 0
            // and passes, 6 & 5 is 4 and throws.
            if (align < 0 || (align != 0 && (align & (align - 1)) != 0))
            {
                throw new ArgumentOutOfRangeException(nameof(align), align, "align은 0 또는 2의 거듭제곱이어야 합니다.");
            }
            this.align = align;
            this.isLittleEndian = isLittleEndian;
        }

        #region IBinarySerializer

        /// <inheritdoc />
        public int Size(Type type) => BinaryUtil.SizeOf(type, align);

        /// <inheritdoc />
        public bool Decode<T>(ReadOnlySequence<byte> buffer, out T? source)
        {
            // Set first so a false result always leaves the out value at default.
            source = default;
            if (Decode(buffer, typeof(T), out var obj))
            {
                // The static overload refuses a null target, so a true result here always carries
                // a created instance.
                source = (T)obj!;
                return true;
            }
            return false;
        }

        /// <inheritdoc />
        public bool Decode(ReadOnlySequence<byte> buffer, Type sourceType, out object? source)
        {
            source = null;
            int size;
            // Only NotSupportedException from SizeOf becomes false; any other exception propagates
            // to the caller.
            try { size = BinaryUtil.SizeOf(sourceType, align); }
            catch (NotSupportedException ex) { logger.Error("BinarySerializer", "Decode Failed", ex); return false; }

            // The buffer must match the computed layout size exactly; shorter or longer input is
            // refused without logging.
            if (buffer.Length != size) return false;

            object? target;
            // The type needs a usable parameterless constructor or must be a value type; creation
            // failures are logged and return false.
            try { target = Activator.CreateInstance(sourceType); }
            catch (Exception ex) { logger.Error("BinarySerializer", "Decode Failed", ex); return false; }

            // A null encoding makes the static Encoding property apply to string members.
            if (!Decode(buffer, sourceType, target, align, isLittleEndian, null))
                return false;

            source = target;
            return true;
        }

        /// <inheritdoc />
        public bool DecodeDirect(ReadOnlySequence<byte> buffer, Type sourceType, object? source)
        {
            int size;
            try { size = BinaryUtil.SizeOf(sourceType, align); }
            catch (NotSupportedException ex) { logger.Error("BinarySerializer", "Decode Failed", ex); return false; }

            if (buffer.Length != size) return false;

            // Fills the caller's object in place; a null object yields false from the static
            // overload.
            return Decode(buffer, sourceType, source, align, isLittleEndian, null);
        }

        #endregion

        #region Decode

        /// <summary>
        /// 바이너리 버퍼 데이터를 객체로 디코딩.
        /// </summary>
        public static bool Decode(ReadOnlySequence<byte> buffer, Type sourceType, object? source,
            int align = 0, bool isLittleEndian = true, Encoding? encoding = null)
        {
            // Members are set through reflection, so a target object is required and a bare
            // primitive type is refused.
            if (source == null || sourceType.IsPrimitive) return false;
            try
            {
                int expected = BinaryUtil.SizeOf(sourceType, align);
                if (buffer.Length != expected) return false;
                int offset = 0;
                // Success needs every byte consumed, trailing padding included; align == 0 is
                // passed on as the default-alignment flag.
                return Decode(buffer, align, align == 0, isLittleEndian,
                    encoding ?? Encoding, sourceType, source, ref offset, null) == buffer.Length;
            }
            catch (Exception ex)
            {
                // Any exception becomes false, but members decoded before the failure stay written
                // into source.
                logger.Error("BinarySerializer", "Decode Failed", ex);
                return false;
            }
        }

        /// <summary>
        /// 지정한 offset부터 디코딩.
        /// </summary>
        public static int DecodeAt(
            ReadOnlySequence<byte> buffer,
            Type sourceType,
            object? target,
            int align, bool isDefaultAlign, bool isLittleEndian,
            Encoding encoding,
            ref int offset)
        {
            // Unlike Decode, no length check and no exception handling happen here; offset is
            // advanced and the consumed byte count, padding included, is returned.
            return Decode(buffer, align, isDefaultAlign, isLittleEndian,
                encoding, sourceType, target, ref offset, null);
        }

        /// <summary>
        /// With no memberInfo the whole type is decoded; otherwise only that one member of source
        /// is read.
        /// </summary>
        private static int Decode(
            ReadOnlySequence<byte> buf, int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
            Type sourceType, object? source, ref int offset, MemberInfo? memberInfo)
        {
            if (memberInfo == null)
            {
                return DecodeType(buf, ref align, isDefaultAlign, isLittleEndian, encoding,
                    sourceType, source, ref offset);
            }

            var memberType = memberInfo.GetActualType();
            // A registered member converter takes precedence and is responsible for reading into
            // source and advancing offset itself.
            if (source != null && BinaryUtil.TryGetMemberConverter(memberType, memberInfo, out var converter))
            {
                return converter!.Read(buf, memberType, source, memberInfo,
                    align, isDefaultAlign, isLittleEndian, encoding, ref offset);
            }

            // The current value is read first because arrays and nested objects are filled in
            // place; an existing array's length decides how many elements are read.
            var memberValue = memberInfo.GetValue(source);
            if (memberType.IsArray && memberValue is Array array)
                return DecodeArray(buf, align, isDefaultAlign, isLittleEndian, encoding,
                    ref offset, memberType, array);

            return DecodeMember(buf, align, isDefaultAlign, isLittleEndian, encoding,
                memberType, source, memberValue, memberInfo, ref offset);
        }

        private static int DecodeMember(
            ReadOnlySequence<byte> buf, int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
            Type memberType, object? source, object? memberValue, MemberInfo memberInfo, ref int offset)
        {
            int typeSize = 0;
            // With MarshalAs, CheckMarshalAs supplies typeSize; without it a null value is sized
            // by its type and a non-null value by SizeOf on the instance.
            if (!BinaryUtil.CheckMarshalAs(memberInfo, align, isDefaultAlign, ref typeSize))
            {
                typeSize = memberValue == null ? BinaryUtil.GetSize(memberType) : 0;
                if (typeSize == 0) BinaryUtil.SizeOf(memberValue!, align, isDefaultAlign, ref typeSize);
            }

            var effectiveType = BinaryUtil.Unwrap(memberType);
            if (effectiveType.IsEnum || BinaryUtil.IsSerializablePrimitive(effectiveType) || effectiveType == typeof(string))
            {
                // Enums, serializable primitives and strings are read as one fixed-size slice of
                // typeSize bytes.
                return DecodePrimitiveMember(buf, align, isLittleEndian, encoding, source, memberInfo, typeSize, ref offset);
            }

            // Anything else is decoded recursively into the existing value object.
            var byteSize = Decode(buf, align, isDefaultAlign, isLittleEndian, encoding, memberType, memberValue, ref offset, null);
            // GetValue returned a boxed copy of a value type, so the decoded box must be written
            // back or the changes are lost.
            if (memberType.IsValueType && source != null) memberInfo.SetValue(source, memberValue);
            return byteSize;
        }

        private static int DecodePrimitiveMember(
            ReadOnlySequence<byte> buf, int align, bool isLittleEndian, Encoding encoding,
            object? source, MemberInfo memberInfo, int typeSize, ref int offset)
        {
            // A zero-sized member consumes no bytes and leaves offset untouched.
            if (typeSize <= 0) return 0;

            var memberType = memberInfo.GetActualType();
            // Strings align by character width, other values by their own size.
            int charWidth = memberType == typeof(string)
                ? BinaryUtil.GetStringCharWidth(memberInfo)
                : typeSize;
            // The alignment is the smaller of width and align: an int of 4 bytes aligns to 4 when
            // align is 8, but only to 2 when align is 2.
            var padding = BinaryUtil.ComputePadding(offset, Math.Min(charWidth, align));
            var pos = offset + padding;

            // ReadOnlySequence에서 대상 바이트 슬라이스
            Span<byte> chunk = typeSize <= 16 ? stackalloc byte[typeSize] : new byte[typeSize];
            // Copies out of a possibly multi-segment sequence into contiguous memory; values of 16
            // bytes or less use the stack instead of the heap.
            buf.Slice(pos, typeSize).CopyTo(chunk);

            var byteSize = SetBytes(chunk, typeSize, source, memberInfo, isLittleEndian, encoding);
            // Advancing by padding plus data places the next member directly after this one.
            offset += padding + byteSize;
            return byteSize + padding;
        }

        private static int DecodeArray(
            ReadOnlySequence<byte> buf, int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
            ref int offset, Type memberType, Array array)
        {
            // Nullable elements are decoded into a plain array of the underlying type and then
            // copied over, so every element ends up with a value and none stays null.
            var elemType = memberType.GetElementType()!;
            var underlyingType = Nullable.GetUnderlyingType(elemType);
            if (underlyingType != null)
            {
                // The temporary array is one-dimensional with the same total length;
                // multi-dimensional targets are refilled in BinaryUtil.Indices order, matching
                // ToRawArray on the encode side.
                var rawArray = Array.CreateInstance(underlyingType, array.Length);
                int byteSize = DecodeArray(buf, align, isDefaultAlign, isLittleEndian, encoding,
                    ref offset, rawArray.GetType(), rawArray);

                if (array.Rank == 1)
                {
                    for (int i = 0, len = array.Length; i < len; ++i)
                        array.SetValue(rawArray.GetValue(i), i);
                }
                else
                {
                    int idx = 0;
                    foreach (var indices in BinaryUtil.Indices(array))
                        array.SetValue(rawArray.GetValue(idx++), indices);
                }
                return byteSize;
            }

            // Non-primitive elements are decoded one at a time as nested objects.
            if (!BinaryUtil.IsSerializablePrimitive(elemType))
            {
                return DecodeComplexArray(buf, align, isDefaultAlign, isLittleEndian, encoding, array, ref offset);
            }

            return DecodePrimitiveArray(buf, align, isLittleEndian, elemType, array, ref offset);
        }

        private static int DecodeComplexArray(
            ReadOnlySequence<byte> buf, int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
            Array array, ref int offset)
        {
            int byteSize = 0;

            if (array.Rank == 1)
            {
                for (int i = 0, len = array.Length; i < len; ++i)
                {
                    var obj = array.GetValue(i);
                    // Null elements are skipped and consume no bytes, so arrays must hold
                    // preallocated instances for the layout to line up.
                    if (obj == null) continue;
                    var objType = obj.GetType();
                    byteSize += Decode(buf, align, isDefaultAlign, isLittleEndian, encoding,
                        objType, obj, ref offset, null);
                    // Boxed value-type elements are written back, as for members.
                    if (objType.IsValueType) array.SetValue(obj, i);
                }
                return byteSize;
            }

            foreach (var indices in BinaryUtil.Indices(array))
            {
                var obj = array.GetValue(indices);
                if (obj == null) continue;
                var objType = obj.GetType();
                byteSize += Decode(buf, align, isDefaultAlign, isLittleEndian, encoding,
                    objType, obj, ref offset, null);
                if (objType.IsValueType) array.SetValue(obj, indices);
            }
            return byteSize;
        }

        private static int DecodePrimitiveArray(
            ReadOnlySequence<byte> buf, int align, bool isLittleEndian,
            Type elemType, Array array, ref int offset)
        {
            // A primitive array is one contiguous block, padded only once before its first
            // element.
            var typeSize = BinaryUtil.GetSize(elemType);
            var padding = BinaryUtil.ComputePadding(offset, Math.Min(typeSize, align));
            // For example an int[3] with 4-byte elements spans 12 bytes.
            var totalSize = array.Length * typeSize;
            var pos = offset + padding;

            // The pooled array may be longer than requested; only its first totalSize bytes are
            // used.
            var rented = ArrayPool<byte>.Shared.Rent(totalSize);
            try
            {
                var span = rented.AsSpan(0, totalSize);
                buf.Slice(pos, totalSize).CopyTo(span);

                // Big-endian input is reordered through BinaryUtil.Ordering with the element size
                // before any value is read.
                if (!isLittleEndian) BinaryUtil.Ordering(span, 0, typeSize);

                // Each char is taken from a single byte at consecutive positions of the span.
                if (elemType == typeof(char))
                {
                    if (array.Rank > 1)
                    {
                        int ci = 0;
                        foreach (var indices in BinaryUtil.Indices(array))
                            array.SetValue((char)span[ci++], indices);
                    }
                    else
                    {
                        var charArr = (char[])array;
                        for (int i = 0; i < charArr.Length; ++i)
                            charArr[i] = (char)span[i];
                    }
                }
                else if (BinaryUtil.TryGetConverter(elemType, out var converter))
                {
                    // Converter types are read slice by slice, each typeSize bytes wide, in
                    // Indices order.
                    int ci = 0;
                    foreach (var indices in BinaryUtil.Indices(array))
                    {
                        array.SetValue(converter!.Read(span.Slice(ci, typeSize)), indices);
                        ci += typeSize;
                    }
                }
                else
                {
                    // Remaining primitives are copied raw into the array's memory, which works for
                    // multi-dimensional primitive arrays as well.
                    Buffer.BlockCopy(rented, 0, array, 0, totalSize);
                }

                // Offset moves only after the copy succeeds, so a failed slice leaves it
                // unchanged.
                offset += padding + totalSize;
            }
            finally
            {
                // The rented bytes are cleared on return so decoded data does not remain in the
                // shared pool.
                ArrayPool<byte>.Shared.Return(rented, true);
            }

            return totalSize + padding;
        }

        private static int DecodeType(
            ReadOnlySequence<byte> buf, ref int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
            Type sourceType, object? source, ref int offset)
        {
            // Replaces align only inside this type's walk; the caller's own align value is a
            // separate copy and stays as it was.
            if (isDefaultAlign) align = BinaryUtil.GetAlign(sourceType);

            // Leading padding aligns the start of the type; trailing padding rounds its end so
            // consecutive elements of the type line up.
            var initialPadding = BinaryUtil.ComputePadding(offset, align);
            offset += initialPadding;
            int totalByteSize = initialPadding;

            // Members are visited in GetSerializableMembers order, the same order Encode writes
            // them.
            foreach (var member in GetSerializableMembers(sourceType))
            {
                totalByteSize += Decode(buf, align, isDefaultAlign, isLittleEndian, encoding,
                    sourceType, source, ref offset, member);
            }

            var trailingPadding = BinaryUtil.ComputePadding(offset, align);
            offset += trailingPadding;
            totalByteSize += trailingPadding;

            return totalByteSize;
        }

        /// <summary>
        /// Turns a slice into a typed value, stores it on the member and reports dataSize as
        /// consumed, whether or not the value used all of it.
        /// </summary>
        public static int SetBytes(Span<byte> chunk, int dataSize,
            object? target, MemberInfo memberInfo, bool isLittleEndian, Encoding? encoding = null)
        {
            var type = BinaryUtil.Unwrap(memberInfo.GetActualType());
            // Only multi-byte numbers and enums are reordered; byte, char and string data keep
            // their byte order.
            if (!isLittleEndian && dataSize > 1)
            {
                if (type.IsEnum || (type != typeof(byte) && type != typeof(char) && type != typeof(string)
                    && BinaryUtil.IsSerializablePrimitive(type)))
                {
                    BinaryUtil.Ordering(chunk, 0, dataSize);
                }
            }

            object value;
            if (type.IsEnum)
            {
                // The enum's raw value is read by width: 2, 4 or 8 bytes, otherwise just the first
                // byte; a 2-byte enum is read as Int16.
                long raw = dataSize switch
                {
                    4 => BitConverter.ToInt32(chunk),
                    2 => BitConverter.ToInt16(chunk),
                    8 => BitConverter.ToInt64(chunk),
                    _ => chunk[0]
                };
                value = Enum.ToObject(type, raw);
            }
            else value = type switch
            {
                var t when t == typeof(byte) => chunk[0],
                var t when t == typeof(sbyte) => (sbyte)chunk[0],
                var t when t == typeof(char) => (char)chunk[0],
                var t when t == typeof(bool) => BitConverter.ToBoolean(chunk),
                var t when t == typeof(short) => BitConverter.ToInt16(chunk),
                var t when t == typeof(ushort) => BitConverter.ToUInt16(chunk),
                var t when t == typeof(int) => BitConverter.ToInt32(chunk),
                var t when t == typeof(uint) => BitConverter.ToUInt32(chunk),
                var t when t == typeof(long) => BitConverter.ToInt64(chunk),
                var t when t == typeof(ulong) => BitConverter.ToUInt64(chunk),
                var t when t == typeof(float) => BitConverter.ToSingle(chunk),
                var t when t == typeof(double) => BitConverter.ToDouble(chunk),
                var t when t == typeof(string) => (BinaryUtil.GetStringCharWidth(memberInfo) != 2
                    ? encoding ?? Encoding
                    : Encoding.Unicode).GetString(chunk).TrimEnd('\0'),
                var t when BinaryUtil.TryGetConverter(t, out var converter) => dataSize < converter!.Size
                    ? throw new ArgumentException($"Insufficient data for type: {type}")
                    : converter.Read(chunk.Slice(0, converter.Size)),
                _ => throw new NotSupportedException($"Unsupported type: {type}")
            };

            memberInfo.SetValue(target, value);
            return dataSize;
        }

        #endregion

        #region Encode

        /// <inheritdoc />
        public bool Encode(object source, out IReadOnlyRentedBuffer<byte>? buffer)
        {
            // Null input gives false with the shared empty buffer, not a null reference.
            if (source == null)
            {
                buffer = RentedBuffer.Empty;
                return false;
            }

            int estimatedSize;
            // The estimate only sizes the initial rented buffer; unsupported types estimate 0, and
            // at least 64 bytes are rented either way.
            try { estimatedSize = BinaryUtil.SizeOf(source.GetType(), align); }
            catch (NotSupportedException) { estimatedSize = 0; }

            var writableBuffer = RentedBuffer.Create<byte>(Math.Max(estimatedSize, 64), true);

            try
            {
                if (EncodeDirect(source, align, isLittleEndian, Encoding, writableBuffer))
                {
                    // Ownership of the rented buffer passes to the caller, who must dispose it.
                    buffer = writableBuffer;
                    return true;
                }
                // On a false result the buffer is disposed here and the empty buffer is returned
                // instead.
                writableBuffer.Dispose();
                buffer = RentedBuffer.Empty;
                return false;
            }
            catch
            {
                // Disposed before rethrowing so the rented memory is not held when an exception
                // escapes.
                writableBuffer.Dispose();
                throw;
            }
        }

        /// <inheritdoc />
        public bool EncodeDirect(object source, IBufferWriter<byte> buffer)
        {
            // The instance path always uses the static Encoding property for strings.
            return EncodeDirect(source, align, isLittleEndian, Encoding, buffer);
        }

        /// <summary>
        /// 제로 카피 버퍼 기반 인코딩.
        /// ArrayPool을 사용하지 않고 IBufferWriter에 직접 쓴다.
        /// </summary>
        public static bool EncodeDirect(
            object source, int align, bool isLittleEndian, Encoding encoding,
            IBufferWriter<byte> buffer)
        {
            // Null input writes nothing and returns false.
            if (source == null) return false;

            try
            {
                // Positions start at 0, so padding is computed relative to the start of this
                // write, not to bytes already in the writer.
                int currentPosition = 0;
                return Encode(source, align, align == 0, isLittleEndian, null, encoding,
                    ref currentPosition, buffer);
            }
            catch (Exception ex)
            {
                // Bytes already written before the failure remain in the writer.
                logger.Error("BinarySerializer", "Encode Failed", ex);
                return false;
            }
        }

        /// <summary>
        /// 코어 인코딩 메서드.
        /// IBufferWriter&lt;byte&gt;를 통해 바이트를 직접 쓴다 (ArrayPool 미사용).
        /// </summary>
        private static bool Encode(
            object source, int align, bool isDefaultAlign, bool isLittleEndian,
            MarshalAsAttribute? marshalAs,
            Encoding encoding, ref int currentPosition, IBufferWriter<byte> buffer,
            int charWidth = 1)
        {
            if (source == null) return false;

            var sourceType = source.GetType();
            // Enums are written as their underlying integer type, converted with the invariant
            // culture.
            if (sourceType.IsEnum)
            {
                var underlyingType = Enum.GetUnderlyingType(sourceType);
                source = Convert.ChangeType(source, underlyingType, System.Globalization.CultureInfo.InvariantCulture);
                sourceType = underlyingType;
            }

            // Primitives are padded to the smaller of their size and align, then written with the
            // requested byte order.
            if (BinaryUtil.IsSerializablePrimitive(sourceType))
            {
                int typeSize = BinaryUtil.GetSize(sourceType);
                var padding = BinaryUtil.ComputePadding(currentPosition, Math.Min(typeSize, align));
                currentPosition += BinaryUtil.UpdatePadding(buffer, padding);
                currentPosition += BinaryUtil.WriteBytes(buffer, source, isLittleEndian);
            }
            else if (source is string str)
            {
                // Strings align by character width; a width of 2 switches to UTF-16 regardless of
                // the encoding argument.
                var padding = BinaryUtil.ComputePadding(currentPosition, Math.Min(charWidth, align));
                var stringEnc = charWidth == 2 ? Encoding.Unicode : encoding;
                // MarshalAs fixes the byte length at SizeConst times width, for example 16
                // characters at width 2 give 32 bytes; without it WriteString gets no fixed size.
                var sizeOf = marshalAs != null ? (int?)(marshalAs.SizeConst * charWidth) : null;
                currentPosition += BinaryUtil.UpdatePadding(buffer, padding);
                currentPosition += BinaryUtil.WriteString(buffer, str, stringEnc, sizeOf);
            }
            else if (source is Array arr)
            {
                // Nullable element arrays are flattened into plain arrays, where null elements
                // become the default value.
                var elemType = sourceType.GetElementType()!;
                var underlyingType = Nullable.GetUnderlyingType(elemType);
                if (underlyingType != null)
                {
                    arr = ToRawArray(arr, underlyingType);
                    elemType = underlyingType;
                }

                // Primitive arrays get one padding step and a single bulk write.
                if (BinaryUtil.IsSerializablePrimitive(elemType))
                {
                    var typeSize = BinaryUtil.GetSize(elemType);
                    var padding = BinaryUtil.ComputePadding(currentPosition, Math.Min(typeSize, align));
                    currentPosition += BinaryUtil.UpdatePadding(buffer, padding);

                    int sizeConst = marshalAs?.SizeConst ?? 0;
                    // A one-dimensional array is truncated or extended to SizeConst, so length 3
                    // with SizeConst 5 writes two extra default elements.
                    if (sizeConst > 0 && arr.Rank == 1 && arr.Length != sizeConst)
                    {
                        var resized = Array.CreateInstance(elemType, sizeConst);
                        Array.Copy(arr, resized, Math.Min(arr.Length, sizeConst));
                        arr = resized;
                    }

                    currentPosition += BinaryUtil.WriteArray(buffer, arr, elemType, isLittleEndian);
                }
                else
                {
                    int sizeConst = marshalAs?.SizeConst ?? 0;
                    // MarshalAs SizeConst가 배열 크기와 다르면 리사이즈
                    if (sizeConst > 0 && arr.Rank == 1 && arr.Length != sizeConst)
                    {
                        var resized = Array.CreateInstance(elemType, sizeConst);
                        Array.Copy(arr, resized, Math.Min(arr.Length, sizeConst));
                        // Extra slots of reference element types get new instances so each slot
                        // still writes its full layout.
                        if (!elemType.IsValueType)
                        {
                            for (int i = arr.Length; i < sizeConst; ++i)
                                resized.SetValue(Activator.CreateInstance(elemType), i);
                        }
                        arr = resized;
                    }

                    if (arr.Rank == 1)
                    {
                        for (int i = 0, len = arr.Length; i < len; ++i)
                        {
                            // Nested elements are written without MarshalAs and at width 1; the
                            // first failing element aborts the whole encode.
                            if (!Encode(arr.GetValue(i)!, align, isDefaultAlign, isLittleEndian,
                                null, encoding, ref currentPosition, buffer, 1))
                                return false;
                        }
                    }
                    else
                    {
                        foreach (var indices in BinaryUtil.Indices(arr))
                        {
                            if (!Encode(arr.GetValue(indices)!, align, isDefaultAlign, isLittleEndian,
                                null, encoding, ref currentPosition, buffer, 1))
                                return false;
                        }
                    }
                }
            }
            else
            {
                // Composite objects use the same default-alignment rule and leading and trailing
                // padding as DecodeType.
                if (isDefaultAlign) align = BinaryUtil.GetAlign(sourceType);
                var padding = BinaryUtil.ComputePadding(currentPosition, align);
                currentPosition += BinaryUtil.UpdatePadding(buffer, padding);

                // A failing member stops encoding with false, leaving earlier bytes in the buffer.
                foreach (var member in GetSerializableMembers(sourceType))
                {
                    if (!EncodeMember(source, member, align, isDefaultAlign, isLittleEndian, encoding,
                        ref currentPosition, buffer))
                        return false;
                }

                var trailPadding = BinaryUtil.ComputePadding(currentPosition, align);
                currentPosition += BinaryUtil.UpdatePadding(buffer, trailPadding);
            }

            return true;
        }

        /// <summary>
        /// 주어진 위치부터 단일 객체를 인코딩.
        /// </summary>
        public static bool EncodeAt(
            object source, int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
            ref int currentPosition, IBufferWriter<byte> buffer)
        {
            // Continues from the caller's position with no MarshalAs and no exception handling, so
            // failures propagate.
            return Encode(source, align, isDefaultAlign, isLittleEndian, null, encoding, ref currentPosition, buffer);
        }

        /// <summary>
        /// Flattens any rank into a one-dimensional array in BinaryUtil.Indices order; null
        /// elements keep the element type's default.
        /// </summary>
        private static Array ToRawArray(Array source, Type elemType)
        {
            var arr = Array.CreateInstance(elemType, source.Length);
            if (source.Rank == 1)
            {
                for (int i = 0, len = source.Length; i < len; ++i)
                {
                    var obj = source.GetValue(i);
                    if (obj != null) arr.SetValue(obj, i);
                }
                return arr;
            }

            int idx = 0;
            foreach (var indices in BinaryUtil.Indices(source))
            {
                var obj = source.GetValue(indices);
                if (obj != null) arr.SetValue(obj, idx);
                ++idx;
            }
            return arr;
        }

        private static bool EncodeMember(
            object parent, MemberInfo member, int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
            ref int currentPosition, IBufferWriter<byte> buffer)
        {
            var memberType = member.GetActualType();
            // A member converter writes the member itself and advances currentPosition.
            if (BinaryUtil.TryGetMemberConverter(memberType, member, out var converter))
            {
                converter!.Write(buffer, memberType, member.GetValue(parent), member, align,
                    isDefaultAlign, isLittleEndian, encoding, ref currentPosition);
                return true;
            }

            var encodeTarget = member.GetValue(parent);

            // A null Nullable value is replaced by the default of its underlying type, so null and
            // default encode to the same bytes.
            if (encodeTarget == null)
            {
                var underlyingType = Nullable.GetUnderlyingType(memberType);
                if (underlyingType != null)
                {
                    encodeTarget = Activator.CreateInstance(underlyingType);
                }
            }

            // A null member whose type has a converter is written as padding followed by
            // converter-size zero bytes.
            if (encodeTarget == null && BinaryUtil.TryGetConverter(memberType, out var typeConverter))
            {
                var typeSize = typeConverter!.Size;
                currentPosition += BinaryUtil.UpdatePadding(
                    buffer,
                    BinaryUtil.ComputePadding(currentPosition, Math.Min(typeSize, align)));
                // GetSpan may return more than asked; only typeSize bytes are cleared and
                // committed.
                var span = buffer.GetSpan(typeSize);
                span[..typeSize].Clear();
                buffer.Advance(typeSize);
                currentPosition += typeSize;
                return true;
            }

            // null 문자열·배열·참조 멤버는 빈 값으로 바꿔 그 크기만큼 0으로 채운다.
            encodeTarget ??= memberType == typeof(string) ? string.Empty
                : memberType.IsArray ? Array.CreateInstance(memberType.GetElementType()!, 0)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(memberType);

            // The attribute is fetched only when CheckMarshalAs confirms one applies; the size it
            // computes is not used here.
            int sizeRef = 0;
            var marshalAs = BinaryUtil.CheckMarshalAs(member, align, isDefaultAlign, ref sizeRef)
                ? member.GetCustomAttributes<MarshalAsAttribute>().FirstOrDefault()
                : null;

            // Character width matters only for strings; everything else passes width 1.
            int charWidth = encodeTarget is string ? BinaryUtil.GetStringCharWidth(member) : 1;
            return Encode(encodeTarget, align, isDefaultAlign, isLittleEndian, marshalAs, encoding,
                ref currentPosition, buffer, charWidth);
        }

        #endregion

        #region GetSerializableMembers

        /// <summary>
        /// Computed once per type and shared by decode and encode, so both always see the same
        /// member order.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, MemberInfo[]> MemberCache = new();

        public static IEnumerable<MemberInfo> GetSerializableMembers(Type type)
            => MemberCache.GetOrAdd(type, t =>
            {
                // 최상위 부모부터 정렬 — 상속 계층 순서대로 직렬화
                var hierarchy = new List<Type>();
                // Collects the type and its bases up to, but not including, object, then reverses
                // the list so the base class comes first.
                for (Type? cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                    hierarchy.Add(cur);
                hierarchy.Reverse();

                // Fields pass through; properties are kept only when readable and not indexers.
                var all = t.GetPropertyMembers(BindingFlags.Instance | BindingFlags.Public, true)
                    .Where(m => m is not PropertyInfo p || (p.CanRead && p.GetIndexParameters().Length == 0))
                    .ToArray();

                var result = new List<MemberInfo>(all.Length);
                // For each class in the chain, fields come before properties, each sorted by
                // metadata token.
                foreach (var declaring in hierarchy)
                {
                    // Field → Property 순, 선언 순서대로
                    result.AddRange(all.Where(m => m.DeclaringType == declaring && m is FieldInfo)
                        .OrderBy(m => m.MetadataToken));
                    result.AddRange(all.Where(m => m.DeclaringType == declaring && m is PropertyInfo)
                        .OrderBy(m => m.MetadataToken));
                }
                // 선언 타입 정보가 없는 멤버 (동적 생성 등)
                result.AddRange(all.Where(m => m.DeclaringType == null || !hierarchy.Contains(m.DeclaringType)));
                // The same cached array is handed to every caller of this type.
                return result.ToArray();
            });

        #endregion
    }
}
