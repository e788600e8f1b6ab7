/*
 * Exception carrying just a message, handed unchanged to the base Exception.
 */
using System;

namespace Dornetor.Exceptions
{
	public class DornetorException : Exception
	{
		public DornetorException(string message) : base(message)
		{
		}
	}
}
