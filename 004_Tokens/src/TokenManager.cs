using System;
using System.Collections.Generic;
using Common.Models;
using Tokens.Implementations;

namespace Tokens
{
    public class TokenManager : ITokenManager
    {
        public static ITokenManager Instance { get; } = new TokenManager();

        public event EventHandler TokensChanged;

        public void Initialize(string pkcs11LibraryPath) => throw new NotImplementedException();

        public bool IsInitialized() => throw new NotImplementedException();

        public void RefreshTokens() => throw new NotImplementedException();

        public List<IToken> GetAvailableTokens() => throw new NotImplementedException();

        public List<ReaderInfo> GetAvailableReaders(bool onlyProcessableCards) => throw new NotImplementedException();
    }
}
