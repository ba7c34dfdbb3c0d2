/*
 * Exception that carries a message about a unit; the unit itself is not kept.
 */
using System;

namespace MapSim.Computations.Exceptions
{
	public class InvalidUnitException : Exception
	{
		public InvalidUnitException(CompUnit unit, string message) : base(message)
		{
		}
	}
}
