/*
 * Tags a reader class, any number of times, with a regex that selects the class by reader name and
 * a regex that decides whether a matching name is contactless.
 */
using System;

namespace ChipEncoding.CardReaders
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CardReaderNamePatternAttribute : Attribute
    {
        public readonly string CardReaderNamePattern;
        public readonly string ContactlessPattern;

        public CardReaderNamePatternAttribute(string cardReaderNamePattern, string contactlessPattern)
        {
            CardReaderNamePattern = cardReaderNamePattern;
            ContactlessPattern = contactlessPattern;
        }
    }
}
