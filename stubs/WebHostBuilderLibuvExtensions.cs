// Stand-in for Microsoft.AspNetCore.Server.Kestrel.Transport.Libuv, served here only in a version that
// does not load beside Kestrel 2.2: UseLibuv hands Kestrel's connections to its served Sockets transport.
namespace Microsoft.AspNetCore.Hosting
{
    static class WebHostBuilderLibuvExtensions
    {
        public static IWebHostBuilder UseLibuv(this IWebHostBuilder builder)
        {
            return builder.UseSockets();
        }
    }
}
