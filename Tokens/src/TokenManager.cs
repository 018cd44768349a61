using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Models;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using NLog;
using PCSC;
using PCSC.Monitoring;
using Tokens.Implementations;
using Tokens.Models;

namespace Tokens
{
    /// <summary>
    /// Reads the cards from the slots of a PKCS#11 library. A card is the PIN1 and PIN2 slots whose token
    /// labels are equal but for the last word (PIN1/PIN2); its serial number and reader are those of the
    /// PIN1 slot. PKCS#11 tells of no reader or card events, so each reading compares the readers with the
    /// last one and raises TokensChanged with the PC/SC event arguments. A timer re-reads the slots, which
    /// shows cards inserted and removed; RefreshTokens first initializes the library anew, the way PKCS#11
    /// shows readers attached since it was initialized, which ends the logins of the cards.
    /// </summary>
    public class TokenManager : ITokenManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

        public static ITokenManager Instance { get; } = new TokenManager();

        public event EventHandler TokensChanged;

        private readonly object mutex = new object();

        private IPkcs11Library library;

        private string libraryPath;

        /// <summary>Re-reads the slots every RefreshInterval; held here so that it is not collected.</summary>
        private Timer refreshTimer;

        /// <summary>The cards of the last reading by serial number; kept while present so that their sessions (and logins) last.</summary>
        private Dictionary<string, Pkcs11Token> tokens = new Dictionary<string, Pkcs11Token>();

        /// <summary>The readers of the last reading; TokenId is set for a reader holding a card.</summary>
        private List<ReaderInfo> readers = new List<ReaderInfo>();

        public void Initialize(string pkcs11LibraryPath)
        {
            lock (mutex)
            {
                if (library != null)
                {
                    Log.Debug("Token manager already initialized");
                    return;
                }

                libraryPath = pkcs11LibraryPath;
                LoadLibrary();
                ReadSlots(false);
                refreshTimer = new Timer(state => CompareSlots(false), null, RefreshInterval, RefreshInterval);
            }
        }

        public bool IsInitialized() => library != null;

        public void RefreshTokens() => CompareSlots(true);

        private void LoadLibrary()
        {
            Log.Debug("Loading PKCS#11 library {0}", libraryPath);
            var factories = new Pkcs11InteropFactories();
            library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        }

        /// <summary>
        /// Re-reads the slots, after initializing the library anew if asked, and raises TokensChanged for what changed.
        /// </summary>
        private void CompareSlots(bool reinitialize)
        {
            var changes = new List<EventArgs>();
            lock (mutex)
            {
                List<ReaderInfo> previousReaders = readers;
                try
                {
                    if (reinitialize)
                    {
                        library.Dispose();
                        LoadLibrary();
                    }
                    ReadSlots(reinitialize);
                }
                catch (Exception e)
                {
                    Log.Error("Could not read the slots: {0}", e.Message);
                    return;
                }

                // Cards removed (also with their reader), readers come and gone, then cards inserted (also with their reader)
                changes.AddRange(previousReaders.Where(reader => reader.HasToken && !readers.Any(current => SameToken(current, reader)))
                    .Select(reader => new CardStatusEventArgs(reader.ReaderId, SCRState.Empty, new byte[0])));
                var attached = readers.Select(reader => reader.ReaderId).Except(previousReaders.Select(reader => reader.ReaderId)).ToList();
                var detached = previousReaders.Select(reader => reader.ReaderId).Except(readers.Select(reader => reader.ReaderId)).ToList();
                if (attached.Count > 0 || detached.Count > 0)
                {
                    changes.Add(new DeviceChangeEventArgs(attached, detached));
                }
                changes.AddRange(readers.Where(reader => reader.HasToken && !previousReaders.Any(previous => SameToken(previous, reader)))
                    .Select(reader => new CardStatusEventArgs(reader.ReaderId, SCRState.Present, new byte[0])));
            }

            foreach (EventArgs change in changes)
            {
                TokensChanged?.Invoke(this, change);
            }
        }

        public List<IToken> GetAvailableTokens()
        {
            lock (mutex)
            {
                return tokens.Values.Cast<IToken>().ToList();
            }
        }

        public List<ReaderInfo> GetAvailableReaders(bool onlyProcessableCards)
        {
            lock (mutex)
            {
                return readers.Where(reader => !onlyProcessableCards || reader.TokenId != null).ToList();
            }
        }

        private static bool SameToken(ReaderInfo reader, ReaderInfo other) =>
            reader.ReaderId == other.ReaderId && reader.HasToken == other.HasToken && reader.TokenId == other.TokenId;

        /// <summary>
        /// Reads the slots into the cards and readers. A slot that is not part of a card is a reader of its own
        /// (holding a token that cannot be processed, or none); a card's PIN2 slot is not a reader. The cards
        /// already known stay the same objects, taking the slots of a library initialized anew.
        /// </summary>
        private void ReadSlots(bool reinitialized)
        {
            var slots = library.GetSlotList(SlotsType.WithOrWithoutTokenPresent);
            var labels = new Dictionary<ISlot, string>();
            foreach (ISlot slot in slots.Where(slot => slot.GetSlotInfo().SlotFlags.TokenPresent))
            {
                ITokenInfo tokenInfo = slot.GetTokenInfo();
                if (tokenInfo.TokenFlags.TokenInitialized)
                {
                    labels[slot] = tokenInfo.Label.Trim();
                }
            }

            var cards = new Dictionary<string, Pkcs11Token>();
            var cardsBySlot = new Dictionary<ISlot, Pkcs11Token>();
            foreach (var pin1 in labels.Where(label => label.Value.EndsWith(" " + PinType.PIN1)))
            {
                string cardName = pin1.Value.Substring(0, pin1.Value.Length - PinType.PIN1.ToString().Length);
                ISlot pin2 = labels.FirstOrDefault(label => label.Value == cardName + PinType.PIN2).Key;
                if (pin2 != null)
                {
                    string serialNumber = pin1.Key.GetTokenInfo().SerialNumber;
                    var cardSlots = new Dictionary<PinType, ISlot> { { PinType.PIN1, pin1.Key }, { PinType.PIN2, pin2 } };
                    if (!tokens.TryGetValue(serialNumber, out Pkcs11Token token))
                    {
                        token = new Pkcs11Token(cardSlots);
                    }
                    else if (reinitialized)
                    {
                        token.Reconnect(cardSlots);
                    }
                    cards[serialNumber] = token;
                    cardsBySlot[pin1.Key] = token;
                    cardsBySlot[pin2] = null;
                }
            }

            var currentReaders = new List<ReaderInfo>();
            foreach (ISlot slot in slots)
            {
                cardsBySlot.TryGetValue(slot, out Pkcs11Token card);
                string readerId = slot.GetSlotInfo().SlotDescription;
                if ((card != null || !cardsBySlot.ContainsKey(slot)) && !currentReaders.Any(reader => reader.ReaderId == readerId))
                {
                    currentReaders.Add(new ReaderInfo
                    {
                        ReaderId = readerId,
                        Type = ReaderType.Physical,
                        HasToken = card != null || slot.GetSlotInfo().SlotFlags.TokenPresent,
                        TokenId = card?.GetSerialNumber(),
                    });
                }
            }

            tokens = cards;
            readers = currentReaders;
        }
    }
}
