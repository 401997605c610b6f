/*
 * Helpers shared by the tests. They create fresh temp folders, give the lowercase SHA-256 hex of
 * UTF-8 text, and write plain files or executable shell scripts. They also wait for a script's
 * output and run a small HTTP file server on loopback.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Launcher.Tests;

internal static class TestFiles
{
    public static string NewFolder ()
        => Directory.CreateTempSubdirectory ( "launcher-tests-" ).FullName;

    /// <summary>
    /// Lowercase hex, matching the manifest hashes the tests write.
    /// </summary>
    public static string Sha256 ( string text )
        => Convert.ToHexString ( SHA256.HashData ( System.Text.Encoding.UTF8.GetBytes ( text ) ) ).ToLowerInvariant ();

    public static void Write ( string path, string text )
    {
        Directory.CreateDirectory ( Path.GetDirectoryName ( path )! );
        File.WriteAllText ( path, text );
    }

    public static void WriteScript ( string path, string body )
    {
        Write ( path, "#!/bin/sh\n" + body + "\n" );
        // Gives the owner read, write and execute; SetUnixFileMode is not supported on Windows, so
        // these tests need a Unix system.
        File.SetUnixFileMode ( path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute );
    }

    public static string WaitForText ( string path )
    {
        var watch = Stopwatch.StartNew ();
        // Waits for a non-empty file because a script may create it before writing to it, and
        // gives up after 10 seconds.
        while ( !File.Exists ( path ) || new FileInfo ( path ).Length == 0 )
        {
            if ( watch.Elapsed > TimeSpan.FromSeconds ( 10 ) )
                throw new TimeoutException ( path );
            Thread.Sleep ( 50 );
        }
        return File.ReadAllText ( path ).Trim ();
    }

    /// <summary>Serves the files under a folder from 127.0.0.1 until disposed; returns the server's root URL.</summary>
    public static HttpListener Serve ( string folder, out string rootUrl )
    {
        // Binding port 0 lets the system pick a free port, which is released and then claimed by
        // HttpListener.
        var probe = new TcpListener ( IPAddress.Loopback, 0 );
        probe.Start ();
        var port = ( ( IPEndPoint ) probe.LocalEndpoint ).Port;
        probe.Stop ();

        rootUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener ();
        listener.Prefixes.Add ( rootUrl );
        listener.Start ();
        _ = Task.Run ( async () =>
        {
            while ( listener.IsListening )
            {
                var context = await listener.GetContextAsync ();
                // The URL path maps straight onto folder, so /launcher-update/latest.json reads
                // folder/launcher-update/latest.json.
                var path = Path.Combine ( folder, context.Request.Url!.AbsolutePath.TrimStart ( '/' ) );
                // A missing file gets a 404 with an empty body.
                context.Response.StatusCode = File.Exists ( path ) ? 200 : 404;
                if ( File.Exists ( path ) )
                    await context.Response.OutputStream.WriteAsync ( await File.ReadAllBytesAsync ( path ) );
                context.Response.Close ();
            }
        } );
        return listener;
    }
}
