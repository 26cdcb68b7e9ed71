/*
 * Exception for GPX files; the inner-exception constructor appends that exception's text to the
 * message.
 */
using System;
namespace ChizroidM
{
	class GpxFileException : Exception
	{
		public GpxFileException() { }
		public GpxFileException(string message) : base(message) { }
		public GpxFileException(string message, Exception inner): base(message + "\n" + inner, inner){}
	}
}
