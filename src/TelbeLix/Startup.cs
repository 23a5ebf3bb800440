using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace TelbeLix
{
    class Startup
    {
        public static void ConfigureKestrel( KestrelServerOptions options, ServerSettings_Class settings )
        {
            options.ListenAnyIP( settings.WebPort );
        }


        /// <summary>
        /// Starts the licence server on a thread of its own, stopped with the web host, and serves the web root
        /// </summary>
        public void Configure( IApplicationBuilder app, IApplicationLifetime lifetime )
        {
            LicenseServer_Class authority_server = new LicenseServer_Class();

            authority_server.ForceLogToConsole = true;
            int error_code = authority_server.Load();

            if ( error_code == 0 )
            {
                new System.Threading.Thread( authority_server.StartListening ).Start();
                lifetime.ApplicationStopping.Register( authority_server.StopListening );
            }

            app.UseStaticFiles();
        }
    }
}
