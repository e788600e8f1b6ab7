/*
 * Runs SSHTunnelHelper against a real sshd that SshServerFixture starts on loopback; xUnit creates
 * the fixture once for SshTunnelTests and disposes it afterwards. The fixture makes a local user,
 * host and client keys and an sshd config in a unique temp directory, then opens an echo listener
 * as the forward's target. Each test builds options pointing at that listener and runs an action
 * that talks to the forward's local end through Ask. The cases are a password, a key file with a
 * pass phrase, key text, a DataLoadInfo target and a refused login.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dornetor;
using Dornetor.SSH;
using Dornetor.SSH.Enums;
using Renci.SshNet.Common;
using Xunit;

namespace DataAccess.Tests
{
	/// <summary>
	/// Starts Debian's sshd on 127.0.0.1 with its own host key and config, a throwaway user with a password
	/// and two client keys, and a loopback echo listener that the tunnel forwards to. Needs root.
	/// </summary>
	public sealed class SshServerFixture : IDisposable
	{
		/// <summary>
		/// Fixed credentials shared by the setup commands and by the tests that log in.
		/// </summary>
		public const string User = "tunneltest";
		public const string Password = "Tunnel-Pass-1";
		public const string PassPhrase = "key-phrase";
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "sshtest-" + Guid.NewGuid().ToString("N"));
		public int SshPort;
		public int EchoPort;
		private Process sshd;
		private TcpListener echo;

		public SshServerFixture()
		{
			Directory.CreateDirectory(Dir);
			// OpenSSH's sshd will not start without its privilege separation directory.
			Directory.CreateDirectory("/run/sshd");
			// The id check skips useradd when the user exists, so reruns do not fail.
			Run("id -u " + User + " >/dev/null 2>&1 || useradd -m -s /bin/sh " + User);
			Run("echo '" + User + ":" + Password + "' | chpasswd");
			Run("ssh-keygen -q -t ed25519 -N '' -f " + Dir + "/host_key");
			Run("ssh-keygen -q -t ed25519 -N '' -f " + Dir + "/plain_key");
			// The RSA key is written in PEM format and encrypted with PassPhrase, while the
			// ed25519 client key has an empty pass phrase.
			Run("ssh-keygen -q -t rsa -b 2048 -m PEM -N '" + PassPhrase + "' -f " + Dir + "/phrase_key");
			// Both public keys go into one authorized_keys file, so either private key can log in.
			Run("cat " + Dir + "/plain_key.pub " + Dir + "/phrase_key.pub > " + Dir + "/authorized_keys && chmod 644 " + Dir + "/authorized_keys && chmod 755 " + Dir);
			SshPort = FreePort();
			// StrictModes no keeps sshd from rejecting keys over the temp directory's modes, and
			// AllowTcpForwarding yes permits the forward.
			File.WriteAllText(Dir + "/sshd_config", string.Join("\n",
				"Port " + SshPort, "ListenAddress 127.0.0.1", "HostKey " + Dir + "/host_key", "PidFile " + Dir + "/sshd.pid",
				"AuthorizedKeysFile " + Dir + "/authorized_keys", "StrictModes no", "UsePAM no", "PasswordAuthentication yes",
				"PubkeyAuthentication yes", "AllowTcpForwarding yes", "KbdInteractiveAuthentication no", "") );
			// -D keeps sshd in the foreground so Kill in Dispose stops it. -e sends its log to
			// stderr.
			sshd = Process.Start(new ProcessStartInfo(File.Exists("/usr/sbin/sshd") ? "/usr/sbin/sshd" : "sshd", "-D -e -f " + Dir + "/sshd_config") { RedirectStandardError = true, UseShellExecute = false });
			// The empty handler together with BeginErrorReadLine keeps stderr drained, so a full
			// pipe cannot stall sshd.
			sshd.ErrorDataReceived += (s, e) => { };
			sshd.BeginErrorReadLine();
			WaitForPort(SshPort);

			// Port 0 lets the system choose the port, which is read back from LocalEndpoint.
			echo = new TcpListener(IPAddress.Loopback, 0);
			echo.Start();
			EchoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
			Task.Run(EchoLoop);
		}

		/// <summary>
		/// Serves each accepted client on its own task, so the next accept does not wait on it.
		/// </summary>
		private async Task EchoLoop()
		{
			while (true) {
				TcpClient client;
				try {
					client = await echo.AcceptTcpClientAsync();
				}
				catch (Exception) {
					// An accept failure, as after echo.Stop in Dispose, ends the loop.
					return;
				}
				_ = Task.Run(() => {
					using (client) {
						var stream = client.GetStream();
						// Only the first line is read, so sending "one" gets back "echo:one".
						var line = new StreamReader(stream).ReadLine();
						var bytes = Encoding.UTF8.GetBytes("echo:" + line + "\n");
						stream.Write(bytes, 0, bytes.Length);
					}
				});
			}
		}

		/// <summary>
		/// LocalPort 0 leaves the forward's local port to be chosen, so tests learn it only from
		/// what their action receives.
		/// </summary>
		public SSHTunnelOptions Options(SSHAuthenticationMethod method)
		{
			return new SSHTunnelOptions {
				SSHServerHost = "127.0.0.1", SSHPort = SshPort, AuthenticationMethod = method, User = User,
				RemoteHost = "127.0.0.1", RemotePort = EchoPort, LocalHost = "127.0.0.1", LocalPort = 0
			};
		}

		public static string Ask(string host, int port, string text)
		{
			using (var client = new TcpClient(host, port)) {
				var stream = client.GetStream();
				var bytes = Encoding.UTF8.GetBytes(text + "\n");
				stream.Write(bytes, 0, bytes.Length);
				return new StreamReader(stream).ReadLine();
			}
		}

		/// <summary>
		/// The port is released before returning so that sshd can bind it.
		/// </summary>
		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static void WaitForPort(int port)
		{
			// Makes up to 100 tries 100 ms apart, about ten seconds.
			for (int i = 0; i < 100; i++) {
				try {
					using (new TcpClient("127.0.0.1", port)) {
						return;
					}
				}
				catch (SocketException) {
					Thread.Sleep(100);
				}
			}
			throw new InvalidOperationException("sshd did not start on port " + port);
		}

		private static void Run(string command)
		{
			// Stderr is read to the end before WaitForExit, so the wait cannot hang on a full
			// pipe.
			var process = Process.Start(new ProcessStartInfo("/bin/sh", new[] { "-c", command }) { RedirectStandardError = true, UseShellExecute = false });
			string error = process.StandardError.ReadToEnd();
			process.WaitForExit();
			if (process.ExitCode != 0) {
				throw new InvalidOperationException(command + ": " + error);
			}
		}

		/// <summary>
		/// Stopping the listener ends EchoLoop, and sshd is killed only if it is still running.
		/// </summary>
		public void Dispose()
		{
			echo.Stop();
			if (!sshd.HasExited) {
				sshd.Kill();
			}
			Directory.Delete(Dir, true);
		}
	}

	public class SshTunnelTests : IClassFixture<SshServerFixture>
	{
		private readonly SshServerFixture server;

		public SshTunnelTests(SshServerFixture server)
		{
			this.server = server;
		}

		[Fact]
		public void PasswordLoginRunsActionThroughTheTunnel()
		{
			var options = server.Options(SSHAuthenticationMethod.Password);
			options.Password = SshServerFixture.Password;
			// The cast picks the overload whose action takes the forward's local host and port.
			object result = SSHTunnelHelper.ExecuteActionViaSSHTunnel((Func<string, int, object>)((host, port) => SshServerFixture.Ask(host, port, "one")), options);
			Assert.Equal("echo:one", result);
		}

		[Fact]
		public void PrivateKeyFileWithPassPhraseAndKeyText()
		{
			var options = server.Options(SSHAuthenticationMethod.PrivateKey);
			// PrivateKey is a file path here, and below it holds the key text itself.
			options.PrivateKey = server.Dir + "/phrase_key";
			options.PrivateKeyPassPhrase = SshServerFixture.PassPhrase;
			Assert.Equal("echo:two", SSHTunnelHelper.ExecuteActionViaSSHTunnel((host, port) => SshServerFixture.Ask(host, port, "two"), options));

			options.PrivateKey = File.ReadAllText(server.Dir + "/plain_key");
			options.PrivateKeyPassPhrase = null;
			Assert.Equal("echo:three", SSHTunnelHelper.ExecuteActionViaSSHTunnel((host, port) => SshServerFixture.Ask(host, port, "three"), options));
		}

		[Fact]
		public void DataLoadInfoIsPointedAtTheLocalForward()
		{
			var options = server.Options(SSHAuthenticationMethod.PrivateKey);
			options.PrivateKey = File.ReadAllText(server.Dir + "/phrase_key");
			options.PrivateKeyPassPhrase = SshServerFixture.PassPhrase;
			// The helper points info at the forward's local end, and info stays changed after the
			// call.
			var info = new DataLoadInfo { Server = "db.example", Port = 1433 };
			string result = SSHTunnelHelper.ExecuteActionViaSSHTunnel(load => SshServerFixture.Ask(load.Server, load.Port, "four"), info, options);
			Assert.Equal("echo:four", result);
			Assert.Equal("127.0.0.1", info.Server);
			Assert.NotEqual(1433, info.Port);

			options.PrivateKey = server.Dir + "/phrase_key";
			// info still holds the previous forward's address, yet the call works, now with the
			// key given as a path.
			Assert.Equal("echo:five", SSHTunnelHelper.ExecuteActionViaSSHTunnel(load => SshServerFixture.Ask(load.Server, load.Port, "five"), info, options));
		}

		[Fact]
		public void WrongPasswordFailsWithAuthenticationError()
		{
			var options = server.Options(SSHAuthenticationMethod.Password);
			options.Password = "wrong";
			// The refused password surfaces as SSH.NET's SshAuthenticationException.
			Assert.Throws<SshAuthenticationException>(() => SSHTunnelHelper.ExecuteActionViaSSHTunnel((host, port) => 0, options));
		}
	}
}
