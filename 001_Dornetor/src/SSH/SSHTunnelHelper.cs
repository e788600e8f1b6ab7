#if !NETSTANDARD
using System;
using System.Text;

namespace Dornetor.SSH
{
	internal static class SSHTunnelHelper
	{
		public static object ExecuteActionViaSSHTunnel(Func<string, int, object> action, SSHTunnelOptions options)
		{
			Renci.SshNet.ConnectionInfo connectionInfo;
			switch (options.AuthenticationMethod)
			{
				case Enums.SSHAuthenticationMethod.Password:
					{
						connectionInfo = new Renci.SshNet.PasswordConnectionInfo(options.SSHServerHost, options.SSHPort, options.User, options.Password);
						break;
					}
				case Enums.SSHAuthenticationMethod.PrivateKey:
					{
						Renci.SshNet.PrivateKeyFile privateKey;
						if (options.PrivateKeyIsFile)
						{
							privateKey = !string.IsNullOrEmpty(options.PrivateKeyPassPhrase) ? new Renci.SshNet.PrivateKeyFile(options.PrivateKey, options.PrivateKeyPassPhrase) : new Renci.SshNet.PrivateKeyFile(options.PrivateKey);
						}
						else
						{
							var memory = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(options.PrivateKey));
							privateKey = !string.IsNullOrEmpty(options.PrivateKeyPassPhrase) ? new Renci.SshNet.PrivateKeyFile(memory, options.PrivateKeyPassPhrase) : new Renci.SshNet.PrivateKeyFile(memory);
						}

						connectionInfo = new Renci.SshNet.PrivateKeyConnectionInfo(options.SSHServerHost, options.SSHPort, options.User, privateKey);
						break;
					}

				default:
					{
						throw new NotImplementedException();
					}
			}

			using (var sshClient = new Renci.SshNet.SshClient(connectionInfo))
			{
				try
				{
					sshClient.Connect();
					if (sshClient.IsConnected)
					{
						using (var port = new Renci.SshNet.ForwardedPortLocal(options.LocalHost, (uint)options.LocalPort, options.RemoteHost, (uint)options.RemotePort))
						{
							try
							{
								sshClient.AddForwardedPort(port);
								port.Start();
								if (port.IsStarted)
								{
									return action(options.LocalHost, (int)port.BoundPort);
								}
								else
								{
									throw new Dornetor.Exceptions.DornetorException(string.Format("Cannot forward port {0}:{1} to {2}:{3}", options.LocalHost, options.LocalPort, options.RemoteHost, options.RemotePort));
								}
							}
							finally
							{
								port.Stop();
								port.Dispose();
							}
						}
					}

					throw new Dornetor.Exceptions.DornetorException("Cannot connect to SSH Server");
				}
				finally
				{
					sshClient.Disconnect();
					sshClient.Dispose();
				}
			}
		}

		public static T ExecuteActionViaSSHTunnel<T>(Func<string, int, T> action, SSHTunnelOptions options)
		{
			Renci.SshNet.ConnectionInfo connectionInfo;
			switch (options.AuthenticationMethod)
			{
				case Enums.SSHAuthenticationMethod.Password:
					{
						connectionInfo = new Renci.SshNet.PasswordConnectionInfo(options.SSHServerHost, options.SSHPort, options.User, options.Password);
						break;
					}
				case Enums.SSHAuthenticationMethod.PrivateKey:
					{
						Renci.SshNet.PrivateKeyFile privateKey;
						if (options.PrivateKeyIsFile)
						{
							privateKey = !string.IsNullOrEmpty(options.PrivateKeyPassPhrase) ? new Renci.SshNet.PrivateKeyFile(options.PrivateKey, options.PrivateKeyPassPhrase) : new Renci.SshNet.PrivateKeyFile(options.PrivateKey);
						}
						else
						{
							var memory = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(options.PrivateKey));
							privateKey = !string.IsNullOrEmpty(options.PrivateKeyPassPhrase) ? new Renci.SshNet.PrivateKeyFile(memory, options.PrivateKeyPassPhrase) : new Renci.SshNet.PrivateKeyFile(memory);
						}

						connectionInfo = new Renci.SshNet.PrivateKeyConnectionInfo(options.SSHServerHost, options.SSHPort, options.User, privateKey);
						break;
					}

				default:
					{
						throw new NotImplementedException();
					}
			}

			using (var sshClient = new Renci.SshNet.SshClient(connectionInfo))
			{
				try
				{
					sshClient.Connect();
					if (sshClient.IsConnected)
					{
						using (var port = new Renci.SshNet.ForwardedPortLocal(options.LocalHost, (uint)options.LocalPort, options.RemoteHost, (uint)options.RemotePort))
						{
							try
							{
								sshClient.AddForwardedPort(port);
								port.Start();
								if (port.IsStarted)
								{
									return action(options.LocalHost, (int)port.BoundPort);
								}
								else
								{
									throw new Dornetor.Exceptions.DornetorException(string.Format("Cannot forward port {0}:{1} to {2}:{3}", options.LocalHost, options.LocalPort, options.RemoteHost, options.RemotePort));
								}
							}
							finally
							{
								port.Stop();
								port.Dispose();
							}
						}
					}

					throw new Dornetor.Exceptions.DornetorException("Cannot connect to SSH Server");
				}
				finally
				{
					sshClient.Disconnect();
					sshClient.Dispose();
				}
			}
		}

		public static T ExecuteActionViaSSHTunnel<T>(Func<DataLoadInfo, T> action, DataLoadInfo dataLoadInfo, SSHTunnelOptions options)
		{
			Renci.SshNet.ConnectionInfo connectionInfo;
			switch (options.AuthenticationMethod)
			{
				case Enums.SSHAuthenticationMethod.Password:
					{
						connectionInfo = new Renci.SshNet.PasswordConnectionInfo(options.SSHServerHost, options.SSHPort, options.User, options.Password);
						break;
					}
				case Enums.SSHAuthenticationMethod.PrivateKey:
					{
						var memory = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(options.PrivateKey));
						string passPhrase = string.IsNullOrEmpty(options.PrivateKeyPassPhrase) ? null : options.PrivateKeyPassPhrase;
						var privateKey = options.PrivateKeyIsFile ? new Renci.SshNet.PrivateKeyFile(options.PrivateKey, passPhrase) : new Renci.SshNet.PrivateKeyFile(memory, passPhrase);
						connectionInfo = new Renci.SshNet.PrivateKeyConnectionInfo(options.SSHServerHost, options.SSHPort, options.User, privateKey);
						break;
					}

				default:
					{
						throw new NotImplementedException();
					}
			}

			using (var sshClient = new Renci.SshNet.SshClient(connectionInfo))
			{
				try
				{
					sshClient.Connect();
					if (sshClient.IsConnected)
					{
						using (var port = new Renci.SshNet.ForwardedPortLocal(options.LocalHost, (uint)options.LocalPort, options.RemoteHost, (uint)options.RemotePort))
						{
							try
							{
								sshClient.AddForwardedPort(port);
								port.Start();
								dataLoadInfo.Server = options.LocalHost;
								dataLoadInfo.Port = (ushort)port.BoundPort;
								if (port.IsStarted)
								{
									return action(dataLoadInfo);
								}
								else
								{
									throw new Dornetor.Exceptions.DornetorException(string.Format("Cannot forward port {0}:{1} to {2}:{3}", options.LocalHost, options.LocalPort, options.RemoteHost, options.RemotePort));
								}
							}
							finally
							{
								port.Stop();
								port.Dispose();
							}
						}
					}

					throw new Dornetor.Exceptions.DornetorException("Cannot connect to SSH Server");
				}
				finally
				{
					sshClient.Disconnect();
					sshClient.Dispose();
				}
			}
		}
	}

	public class SSHTunnelOptions
	{
		public string SSHServerHost;
		public int SSHPort;
		public Enums.SSHAuthenticationMethod AuthenticationMethod;
		public string User;
		public string Password;
		public string PrivateKey;
		public string PrivateKeyPassPhrase;
		public string RemoteHost;
		public string LocalHost;
		public int RemotePort;
		public int LocalPort;

		public bool PrivateKeyIsFile
		{
			get
			{
				return !string.IsNullOrEmpty(PrivateKey) && System.IO.File.Exists(PrivateKey);
			}
		}
	}
}
#endif
