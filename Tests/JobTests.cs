/*
 * Runs the built client and server under mono once per test class, through an xUnit class fixture,
 * and checks the order and content of the lines they print. Run starts the client and waits for
 * its waiting message. It then pauses one second, starts the server and waits until the client
 * prints its lifetime value. Finally it stops both processes and splits their captured output into
 * lines. Every test in JobTests reads those same two arrays through After and InOrder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
	/// <summary>
	/// One run of the built client and server under Mono, started as the README starts them: the client first.
	/// </summary>
	public class Run
	{
		/// <summary>
		/// One entry per captured line with carriage returns trimmed; a trailing empty entry can
		/// follow the final newline.
		/// </summary>
		public readonly string[] Client, Server;

		public Run()
		{
			StringWriter client = new StringWriter(), server = new StringWriter();
			Process clientProcess = Start( "001_Client/src/Client", "Client.exe", client );
			Await( client, "Waiting for server to start", 30 );
			Thread.Sleep( 1000 );
			Process serverProcess = Start( "002_Assignment5/src/csharp/Assignment5", "Server.exe", server );
			Await( client, "Lifetime value is", 120 );
			Stop( clientProcess );
			Stop( serverProcess );
			Client = Lines( client );
			Server = Lines( server );
		}

		private static Process Start( string project, string exe, StringWriter output )
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			// Goes four directories up from the test output folder, then into the project's bin
			// under the same configuration folder name as the test's own, and then net48.
			string path = Path.Combine( bin, "../../../..", project, "bin", new DirectoryInfo( bin ).Parent.Name, "net48", exe );
			ProcessStartInfo info = new ProcessStartInfo( "mono", "\"" + Path.GetFullPath( path ) + "\"" )
			{
				UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
			};
			Process process = Process.Start( info );
			// Both streams raise events on other threads, so each write locks the writer; Lines
			// takes the same lock before reading it.
			DataReceivedEventHandler append = ( sender, e ) => { lock ( output ) output.WriteLine( e.Data ); };
			process.OutputDataReceived += append;
			process.ErrorDataReceived += append;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		private static void Await( StringWriter output, string text, int seconds )
		{
			// Polls every 100 ms, so 30 seconds gives 300 checks; on timeout it returns without
			// error, and the tests then fail on missing lines.
			for ( int i = 0; i < seconds * 10 && !Lines( output ).Any( l => l.StartsWith( text ) ); i++ )
				Thread.Sleep( 100 );
		}

		private static void Stop( Process process )
		{
			// An empty line on standard input asks the process to end; it is killed only if it is
			// still running after 15 seconds.
			if ( !process.HasExited )
				process.StandardInput.WriteLine();
			if ( !process.WaitForExit( 15000 ) )
				process.Kill();
			process.WaitForExit();
		}

		private static string[] Lines( StringWriter output )
		{
			lock ( output ) return output.ToString().Split( '\n' ).Select( l => l.TrimEnd( '\r' ) ).ToArray();
		}
	}

	public class JobTests : IClassFixture<Run>
	{
		private readonly Run _run;

		public JobTests( Run run )
		{
			_run = run;
		}

		// The lines that follow each of the given line in order
		private static string[] After( string[] lines, string line )
		{
			// Because of Skip(1), index i points at the line before l; for lines a, b, a, c and
			// line a the result is b, c.
			return lines.Skip( 1 ).Where( ( l, i ) => lines[i] == line ).ToArray();
		}

		private static void InOrder( string[] lines, params string[] expected )
		{
			// Keeps only expected lines in output order and drops repeats, so every expected line
			// must appear and their first occurrences must follow the given order.
			Assert.Equal( expected, lines.Where( expected.Contains ).Distinct().ToArray() );
		}

		[Fact]
		public void ServerStarts()
		{
			InOrder( _run.Server, "Remoting-Server is running ...", "WCF Server is running ..." );
		}

		[Fact]
		public void ClientWaitsForTheServer()
		{
			InOrder( _run.Client, "Waiting for server to start", "Calling a simple service with .NET Remoting", "Calling a simple service with WCF" );
		}

		[Theory]
		[InlineData( 0, "Both addresses refer to the same Address object" )] // Remoting
		[InlineData( 1, "The two address objects are different" )] // WCF
		[InlineData( 2, "Both addresses refer to the same Address object" )] // WCF with [PreserveReferences]
		public void StoreCustomer( int call, string answer )
		{
			// ElementAtOrDefault yields null when there are fewer store lines than call + 1, so
			// the check fails instead of throwing.
			Assert.Equal( answer, After( _run.Server, "Storing customer ..." ).ElementAtOrDefault( call ) );
		}

		[Fact]
		public void WcfExceptionReachesTheClientAsFault()
		{
			Assert.Contains( "Caught a FaultException: ", After( _run.Client, "Calling an method which throws an Exception with WCF" ).Single() );
		}

		[Theory]
		[InlineData( 0 )] // Remoting factory
		[InlineData( 1 )] // WCF sessions
		[InlineData( 2 )] // WCF factory of addresses
		public void SessionObjectsKeepTheirOwnValue( int call )
		{
			// Each call prints two value lines, so call 1 takes the third and fourth.
			string[] values = _run.Server.Where( l => l.StartsWith( "Current value is" ) ).Skip( 2 * call ).Take( 2 ).ToArray();
			Assert.Equal( new[] { "Current value is Hello", "Current value is World" }, values );
			Assert.Equal( 3, _run.Client.Count( l => l == "Remote instance management works as expected" ) );
		}

		[Fact]
		public void LifetimeValueWithProgressCallbacks()
		{
			InOrder( _run.Client, "25 % completed", "50 % completed", "75 % completed", "100 % completed", "Lifetime value is 19344.00." );
		}
	}
}
