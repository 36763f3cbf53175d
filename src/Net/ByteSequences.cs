/*
 * Adapts a Memory<byte> or a ReadOnlySequence<byte> to IByteSequence, giving both the same length,
 * copy and slicing operations.
 */
using System.Buffers;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// <see cref="Memory{T}"/> 기반 바이트 시퀀스.
    /// </summary>
    public readonly struct MemoryByteSequence : IByteSequence
    {
        private readonly Memory<byte> _memory;

        public MemoryByteSequence(Memory<byte> memory)
        {
            _memory = memory;
        }

        public long Length => _memory.Length;

        /// <summary>
        /// Throws if destination is shorter than the memory.
        /// </summary>
        public void CopyTo(Span<byte> destination) => _memory.Span.CopyTo(destination);

        public IByteSequence Slice(long start, long length)
        {
            // Positions are narrowed to int, since Memory slices are int-indexed.
            return new MemoryByteSequence(_memory.Slice((int)start, (int)length));
        }
    }

    /// <summary>
    /// <see cref="ReadOnlySequence{T}"/> 기반 바이트 시퀀스.
    /// </summary>
    public readonly struct SequenceByteSequence : IByteSequence
    {
        private readonly ReadOnlySequence<byte> _sequence;

        public SequenceByteSequence(ReadOnlySequence<byte> sequence)
        {
            _sequence = sequence;
        }

        public long Length => _sequence.Length;

        /// <summary>
        /// Copies across every segment; throws when destination is shorter than the sequence.
        /// </summary>
        public void CopyTo(Span<byte> destination) => _sequence.CopyTo(destination);

        public IByteSequence Slice(long start, long length)
        {
            // Slicing keeps segment boundaries and copies no bytes.
            return new SequenceByteSequence(_sequence.Slice(start, length));
        }
    }
}
