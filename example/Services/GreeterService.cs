using Grpc.Core;

namespace GalbeLor.Example;

/// <summary>
/// The gRPC service that UseTelvenorBase maps, reachable through gRPC-Web.
/// </summary>
public class GreeterService : Greeter.GreeterBase
{
    public override Task<HelloReply> SayHello(HelloRequest request, ServerCallContext context) =>
        Task.FromResult(new HelloReply { Message = $"Merhaba {request.Name}" });
}
