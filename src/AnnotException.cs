/*
 * Carries a numeric error code alongside the message so callers can report which failure occurred.
 * Codes come from Errors.Values or plain integers, and -1 marks a message-only error.
 */
using System;

namespace PrizmAnnotServer
{
	public class AnnotException : Exception
	{
		public int	m_Number = 0;

		public AnnotException(int Number):base()
		{
			m_Number = Number;
		}

		public AnnotException(int Number, string message):base(message)
		{
			m_Number = Number;
		}

		public AnnotException(string message):base(message)
		{
			m_Number = -1;
		}

		public AnnotException(Errors.Values Value):base()
		{
			m_Number = (int)Value;
		}

		public AnnotException(Errors.Values Value, string message):base(message)
		{
			m_Number = (int)Value;
		}

		public int Number 
		{
			get
			{
				return m_Number;
			}
		}
	}
}
