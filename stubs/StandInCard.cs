/*
 * Stand-in for the card devices: a card on a stand-in reader, which turns each command that the
 * reader hands on into a reply, and has a UID.
 */
using System.Linq;

namespace ChipEncoding.Stubs
{
    public abstract class StandInCard
    {
        public byte[] UID { get; private set; }

        protected StandInCard(byte[] uid)
        {
            UID = uid.ToArray();
        }

        /// <summary>
        /// The UID that the reader reads at anticollision.
        /// </summary>
        public virtual byte[] AnticollisionUID
        {
            get { return UID; }
        }

        /// <summary>
        /// Returns the card's reply to a command, or null when the card gives no answer.
        /// </summary>
        public virtual byte[] Transmit(byte[] command)
        {
            return null;
        }

        /// <summary>
        /// The radio field went off: the card forgets any authentication or session.
        /// </summary>
        public virtual void Reset()
        {
        }
    }
}
