/*
 * Signals a failed WinSCard call, an error status reported by a reader, or an unsupported reader
 * name; the constructors only pass their arguments on to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace ChipEncoding.CardReaders
{
    public class CardReaderException : Exception
    {
        public CardReaderException()
        {
        }

        public CardReaderException(string message) : base(message)
        {
        }

        public CardReaderException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public CardReaderException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
