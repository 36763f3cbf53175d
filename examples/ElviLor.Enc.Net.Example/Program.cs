using System.Runtime.InteropServices;
using ElviLor.Enc.Net;

// 메시지를 BinarySerializer로 인코딩해 루프백 전송체로 보내고, 받은 바이트를 다시 디코딩해 출력한다.
var serializer = new BinarySerializer();
var received = new TaskCompletionSource<Greeting>();

using var transport = new LoopbackTransport();
transport.RawDataReceived += (_, buffer) =>
{
    if (serializer.Decode<Greeting>(buffer.ReadOnlySequence, out var message))
        received.TrySetResult(message!);
};
transport.Connect();

var greeting = new Greeting { Id = 7, Temperature = 21.5, Text = "hello" };
if (!serializer.Encode(greeting, out var encoded))
    throw new InvalidOperationException("인코딩 실패");
using (encoded)
{
    Console.WriteLine($"sent {encoded.ReadableBytes} bytes");
    transport.Write(encoded.WrittenMemory);
}

var echoed = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
Console.WriteLine($"received: Id={echoed.Id}, Temperature={echoed.Temperature}, Text={echoed.Text}");
transport.Close();

/// <summary>예제 메시지</summary>
public class Greeting
{
    public int Id;
    public double Temperature;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Text = "";
}

/// <summary>보낸 버퍼를 그대로 자신의 ReceiveChannel에 넣는 루프백 전송체</summary>
public sealed class LoopbackTransport : AbstractTransport<LoopbackTransport>
{
    /// <summary>실제 소켓이 연결될 때처럼 열림/활성 상태가 된다.</summary>
    public void Connect()
    {
        SetState(TransportState.Open | TransportState.Active);
        FireActive();
    }

    protected override Task SendBufferAsync(IReadOnlyRentedBuffer<byte> buf)
    {
        buf.Retain();   // 송신 루프가 해제한 뒤에도 수신 쪽이 쓸 수 있도록 참조를 하나 더 잡는다.
        if (!ReceiveChannel.Writer.TryWrite(buf))
            buf.Release();
        return Task.CompletedTask;
    }

    protected override void DoClose() { }
}
