/*
 * Exception whose inner-exception constructor appends the inner exception's text to its message.
 */
using System;
namespace ChizroidM
{
	class KmlFileException : Exception
	{
		public KmlFileException() { }
		public KmlFileException(string message) : base(message) { }
		public KmlFileException(string message, Exception inner): base(message + "\n" + inner, inner){}
	}
}
