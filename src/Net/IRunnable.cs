/*
 * Declares a single parameterless Run method, the unit of work IExecutor.Execute accepts.
 */
namespace ElviLor.Enc.Net;

public interface IRunnable
{
    void Run();
}
