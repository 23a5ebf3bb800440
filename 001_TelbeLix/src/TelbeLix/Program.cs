using System;

namespace TelbeLix
{
    class Program
    {
        static void Main( string[] args )
        {
            LicenseServer_Class authority_server = new LicenseServer_Class();

            authority_server.ForceLogToConsole = true;
            int error_code = authority_server.Load();

            if ( error_code == 0 )
                authority_server.StartListening();
            else
            {
                Console.WriteLine( "Press any key to continue" );
                Console.ReadKey();
            }
        }
    }
}
