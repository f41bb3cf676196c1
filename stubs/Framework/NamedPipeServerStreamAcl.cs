// Stand-in for System.IO.Pipes.NamedPipeServerStreamAcl (.NET 5+), which makes a pipe server with an
// access control list. net48 takes the PipeSecurity in NamedPipeServerStream's own constructor, which
// this hands on to.
namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity,
            HandleInheritability inheritability = HandleInheritability.None, PipeAccessRights additionalAccessRights = 0) =>
            new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity,
                inheritability, additionalAccessRights);
    }
}
