using System;
using System.Collections.Generic;
using Common.Models;
using Tokens.Implementations;

namespace Tokens
{
    /// <summary>
    /// Finds the cards behind a PKCS#11 library and tells when readers or cards come and go.
    /// </summary>
    public interface ITokenManager
    {
        /// <summary>
        /// Raised with a PCSC.Monitoring.DeviceChangeEventArgs when readers come or go, and with a
        /// PCSC.Monitoring.CardStatusEventArgs when a card is inserted or removed.
        /// </summary>
        event EventHandler TokensChanged;

        void Initialize(string pkcs11LibraryPath);

        bool IsInitialized();

        /// <summary>
        /// Re-reads the slots and raises TokensChanged for what changed since the last reading.
        /// </summary>
        void RefreshTokens();

        List<IToken> GetAvailableTokens();

        List<ReaderInfo> GetAvailableReaders(bool onlyProcessableCards);
    }
}
