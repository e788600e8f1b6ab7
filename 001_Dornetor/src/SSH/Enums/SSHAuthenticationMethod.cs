/*
 * Chooses whether the SSH tunnel logs in with a password or a private key.
 */
namespace Dornetor.SSH.Enums
{
	public enum SSHAuthenticationMethod
	{
		Password,
		PrivateKey
	}
}
