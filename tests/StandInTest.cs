using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ChipEncoding.CardReaders;
using ChipEncoding.NativeCalls;
using ChipEncoding.Stubs;
using Xunit;

// Native.WinSCard is static: the tests that set it must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChipEncoding.Tests
{
    /// <summary>
    /// Puts the stand-in readers into Native.WinSCard for one test and establishes a context.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        public const string OmniKeyName = "HID Global OMNIKEY 5022 Smart Card Reader CL 0";
        public const string SCMName = "Identive CLOUD 3700 F CL Reader 0";
        public const string CrazyWriterName = "SpringCard CrazyWriter Contactless 0";

        public static IEnumerable<object[]> ReaderNames = new[] { new object[] { OmniKeyName }, new object[] { SCMName }, new object[] { CrazyWriterName } };

        private readonly IWinSCard _previousWinSCard = Native.WinSCard;
        protected readonly StandInWinSCard StandIn = new StandInWinSCard();
        protected readonly IntPtr Context;

        protected StandInTest()
        {
            Native.WinSCard = StandIn;
            var context = IntPtr.Zero;
            Native.WinSCard.SCardEstablishContext(WinSCard.Scope.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, ref context);
            Context = context;
        }

        public void Dispose()
        {
            Native.WinSCard = _previousWinSCard;
        }

        /// <summary>
        /// Attaches a reader holding the card, takes its class from CardReader.GetCardReader and
        /// connects to it, directly to the reader where there is no card.
        /// </summary>
        protected ICardReader Connect(string name, StandInCard card, out IntPtr cardHandle)
        {
            StandIn.AddReader(name, "SN-" + name.Length).Card = card;
            var handle = IntPtr.Zero;
            var activeProtocol = IntPtr.Zero;
            var shareMode = card == null ? WinSCard.Share.SCARD_SHARE_DIRECT : WinSCard.Share.SCARD_SHARE_SHARED;
            Assert.Equal(WinSCard.Result.SCARD_S_SUCCESS, Native.WinSCard.SCardConnect(Context, name, shareMode, WinSCard.Protocol.SCARD_PROTOCOL_T1, ref handle, ref activeProtocol));
            cardHandle = handle;
            return CardReader.GetCardReader(name);
        }

        /// <summary>
        /// Replaces Native.WinSCard with a proxy of the stand-in that keeps every APDU sent, and can
        /// corrupt the next command or reply on the way.
        /// </summary>
        protected RecordingProxy RecordTransmittedCommands()
        {
            var proxy = DispatchProxy.Create<IWinSCard, RecordingProxy>();
            ((RecordingProxy)(object)proxy).Target = StandIn;
            Native.WinSCard = proxy;
            return (RecordingProxy)(object)proxy;
        }

        public class RecordingProxy : DispatchProxy
        {
            public IWinSCard Target;
            public readonly List<byte[]> Transmitted = new List<byte[]>();
            /// <summary>
            /// Flips a bit in the last data byte of the next command (before its Le byte).
            /// </summary>
            public bool CorruptNextCommand;
            /// <summary>
            /// Flips a bit in the last data byte of the next reply (before its status bytes).
            /// </summary>
            public bool CorruptNextReply;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name != nameof(IWinSCard.SCardTransmit))
                {
                    return method.Invoke(Target, args);
                }
                var command = ((byte[])args[2]).Take((int)(uint)args[3]).ToArray();
                if (CorruptNextCommand)
                {
                    command[command.Length - 2] ^= 0x01;
                    args[2] = command;
                    CorruptNextCommand = false;
                }
                Transmitted.Add(command);
                var result = method.Invoke(Target, args);
                if (CorruptNextReply)
                {
                    ((byte[])args[5])[(int)(uint)args[6] - 3] ^= 0x01;
                    CorruptNextReply = false;
                }
                return result;
            }
        }
    }
}
