namespace CardMgmt.Processors {
  using System;
  using System.Collections.Generic;
  using System.Security.Cryptography.X509Certificates;
  using System.Text;
  using CardMgmt.Models;
  using CardMgmt.Models.Messages.Cms;
  using CardMgmt.Models.Messages.Internal;
  using CardMgmt.Utils;
  using Common.Models;
  using Common.Models.Messages.Internal;
  using Common.Utils;
  using CommunityToolkit.Mvvm.Messaging;
  using Net.Pkcs11Interop.Common;
  using Net.Pkcs11Interop.HighLevelAPI;
  using NLog;
  using Org.BouncyCastle.Asn1;
  using Org.BouncyCastle.Pkcs;
  using Org.BouncyCastle.Security;
  using Token.Models;
  using Tokens;
  using Tokens.Implementations;
  using Tokens.Models;
  using Tokens.Models.Exceptions;
  using Tokens.Models.Messages.Internal;
  using Attribute = CardMgmt.Models.Attribute;
  using TokenInfo = CardMgmt.Models.TokenInfo;

  /// <summary>
  /// Handles the backend task of processing the Card Management Service (CMS) requests.
  /// </summary>
  public class MessageProcessor : IMessageProcessor {
    /// <summary>
    /// The dependency injection of the authentication info.
    /// </summary>
    private readonly Func<AuthenticationInfo> getAuthenticationInfo;
    /// <summary>
    /// The shared logger for the class.
    /// </summary>
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The current client configuration.
    /// </summary>
    private ClientConfiguration clientConfiguration;
    /// <summary>
    /// The token manager singleton.
    /// </summary>
    private readonly ITokenManager tokenManager = TokenManager.Instance;
    /// <summary>
    /// The token which is processing the current message.
    /// </summary>
    private IToken tokenToProcess;

    /// <summary>
    /// The constructor.
    /// </summary>
    /// <param name="getAuthenticationInfo">The dependency injection of the authentication info.</param>
    public MessageProcessor(Func<AuthenticationInfo> getAuthenticationInfo) {
      this.getAuthenticationInfo = getAuthenticationInfo;

      WeakReferenceMessenger.Default.Register<PerformReAuthenticationResponse>(this, (recipient, message) => {
        Log.Debug("Received PerformReAuthenticationResponse");

        var response = MessageUtils.CreateReAuthenticateResp(message.SignedChallenge, message.Request.Header.Id);
        WeakReferenceMessenger.Default.Send(response);
      });

      WeakReferenceMessenger.Default.Register<PerformUnblockResponse>(this, (recipient, message) => {
        Log.Debug("Received PerformUnblockResponse");

        if (message.TokenId != null) {
          var response = MessageUtils.CreateProcessUnblockPinResp(GetTokenInfo(GetToken(message.TokenId)), message.Request.Header.Id);
          WeakReferenceMessenger.Default.Send(response);
        } else {
          var errorResponse = MessageUtils.CreateErrorResp(MessageNameType.ProcessUnblockPinResp, ErrorNameType.ClientError, "Error while performing unblock PIN", message.Request.Header.Id);
          WeakReferenceMessenger.Default.Send(errorResponse);
        }
      });

      WeakReferenceMessenger.Default.Register<PerformActivateTokenResponse>(this, (recipient, message) => {
        Log.Debug("Received PerformActivateTokenResponse");

        var response = MessageUtils.CreateProcessActivateTokenResp(GetTokenInfo(GetToken(message.TokenId)), message.Request.Header.Id);
        WeakReferenceMessenger.Default.Send(response);
      });
    }

    /// <summary>
    /// Performs the CMS request.
    /// </summary>
    /// <param name="message">The request message from the user application.</param>
    /// <returns>The response message returned to the user application.</returns>
    /// <exception cref="InvalidOperationException">In cases when token manager has not been properly initialized.</exception>
    public Message ProcessMessage(Message message) {
      if (this.tokenManager == null || !this.tokenManager.IsInitialized()) {
        throw new InvalidOperationException("Tokenmanager is not initialized properly");
      }

      Message response = null;
      MessageNameType responseType = MessageNameType.Unknown;
      try {
        switch (message.Header.Name) {
          case MessageNameType.GetTokenReq:
            responseType = MessageNameType.GetTokenResp;
            response = this.ProcessGetTokenReq(message);
            break;
          case MessageNameType.ListReadersReq:
            responseType = MessageNameType.ListReadersResp;
            response = this.ProcessListReadersReq(message);
            break;
          case MessageNameType.GetStatusReq:
            responseType = MessageNameType.GetStatusResp;
            response = this.ProcessGetStatusReq(message);
            break;
          case MessageNameType.GenCsrReq:
            responseType = MessageNameType.GenCsrResp;
            response = this.ProcessGenCsrReq(message);
            break;
          case MessageNameType.DownloadCertReq:
            responseType = MessageNameType.DownloadCertResp;
            response = this.ProcessDownloadCertReq(message);
            break;
          case MessageNameType.DelCertReq:
            responseType = MessageNameType.DelCertResp;
            response = this.ProcessDelCertReq(message);
            break;
          case MessageNameType.ReAuthenticateReq:
            responseType = MessageNameType.ReAuthenticateResp;
            response = this.ProcessReAuthenticateReq(message);
            break;
          case MessageNameType.InitUnblockPinReq:
            responseType = MessageNameType.InitUnblockPinResp;
            response = this.ProcessInitUnblockPinReq(message);
            break;
          case MessageNameType.ProcessUnblockPinReq:
            responseType = MessageNameType.ProcessUnblockPinResp;
            response = this.ProcessUnblockPinReq(message);
            break;
          case MessageNameType.InitActivateTokenReq:
            responseType = MessageNameType.InitActivateTokenResp;
            response = this.ProcessInitActivateTokenReq(message);
            break;
          case MessageNameType.ProcessActivateTokenReq:
            responseType = MessageNameType.ProcessActivateTokenResp;
            response = this.ProcessActivateTokenReq(message);
            break;
          case MessageNameType.BlockPinReq:
            responseType = MessageNameType.BlockPinResp;
            response = this.ProcessBlockPinReq(message);
            break;
          case MessageNameType.LogoutPinReq:
            responseType = MessageNameType.LogoutPinResp;
            response = this.ProcessLogoutPinReq(message);
            break;
          case MessageNameType.CloseReq:
            responseType = MessageNameType.CloseResp;
            response = this.ProcessCloseReq(message);
            break;
          default:
            Log.Error("Unable to process unsupported message: {0}", message.Header.Name);
            response = MessageUtils.CreateErrorResp(MessageNameType.Unknown, ErrorNameType.MessageNotSupported, string.Format("Message is not supported: {0}", message.Header.Name), message.Header.Id);
            break;
        }
      } catch (Pkcs11Exception ee) {
        if (ee.RV == CKR.CKR_USER_NOT_LOGGED_IN) {
          // Trigger re-authentication (user pin entry from the OS dialog)
          Log.Debug("User was not logged in as required by card operation when processing message. Token login will be requested.");
          WeakReferenceMessenger.Default.Send(new PerformTokenLoginRequest() {
            Token = message.Header.Name == MessageNameType.InitUnblockPinReq || message.Header.Name == MessageNameType.InitActivateTokenReq ? WeakReferenceMessenger.Default.Send<GetActiveTokenRequest>().Response.Token : this.tokenToProcess,
            PinType = PinType.PIN1,
            Message = "Vänligen ange legitimeringskoden (PIN1) för att slutföra åtgärden",
            SuccessCallback = () => {
              // On success login, process the message again
              Log.Debug("Trying to process message again after re-authentication");
              response = this.ProcessMessage(message);
              WeakReferenceMessenger.Default.Send(response);
            },
            ErrorCallback = (string error) => {
              Log.Error("Error during token login while processing message: {0}", error);
              response = MessageUtils.CreateErrorResp(responseType, ErrorNameType.TokenError, string.Format("Could not process message: {0}", error), message.Header.Id);
              WeakReferenceMessenger.Default.Send(response);
            },
            CancelCallback = () => {
              Log.Error("Token login cancelled by user.");
              response = MessageUtils.CreateErrorResp(responseType, ErrorNameType.TokenError, "Token login cancelled by user", message.Header.Id);
              WeakReferenceMessenger.Default.Send(response);
            },
          });
        } else {
          Log.Debug("Unexpected PKCS#11 error when processing message {0}: {1}", message.Header.Name, ee.Message);
          response = MessageUtils.CreateErrorResp(responseType, ErrorNameType.ClientError, string.Format("Error while processing message: {0}", ee.Message), message.Header.Id);
        }
      } catch(Exception e) {
        Log.Error("Error while processing message {0}: {1}", message.Header.Name, e.Message);
        response = MessageUtils.CreateErrorResp(responseType, ErrorNameType.ClientError, string.Format("Error while processing message: {0}", e.Message), message.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Processes a GenCsrReq.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessGenCsrReq(Message request) {
      Message response = null;
      GenCsrReq genCsrReq = request.GetBody<GenCsrReq>();

      // Validation
      if (genCsrReq.KeySpecification.KeyId == null) {
        return MessageUtils.CreateErrorResp(MessageNameType.GenCsrResp, ErrorNameType.InvalidKeySpec, "Unspecified key ID is currently not supported", request.Header.Id);
      }

      this.tokenToProcess = this.GetToken(genCsrReq.TokenId);
      if (this.tokenToProcess != null) {
        Pkcs10CertificationRequest pkcs10 = null;
        IToken csrToken = this.tokenToProcess;

        if (genCsrReq.KeySpecification.Type == KeySpecType.Signature) {
          // Signature certificate requires PIN2

          WeakReferenceMessenger.Default.Send(new PerformTokenLoginRequest() {
            Token = this.tokenToProcess,
            PinType = PinType.PIN2,
            Message = "Vänligen ange underskriftskoden (PIN2) för att skapa en ny certifikatsbegäran",
            SuccessCallback = () => {
              pkcs10 = csrToken.GenerateCsr(PinType.PIN2, genCsrReq.Subject, genCsrReq.KeySpecification);

              // Send response
              response = MessageUtils.CreateGenCsrResp(genCsrReq.Id, pkcs10, genCsrReq.KeySpecification.KeyId, request.Header.Id);
              WeakReferenceMessenger.Default.Send(response);
            },
            ErrorCallback = (string error) => {
              Log.Error("Error while generating certificate request: {0}", error);
              response = MessageUtils.CreateErrorResp(MessageNameType.GenCsrResp, ErrorNameType.TokenError, string.Format("Could not generate certificate request: {0}", error), request.Header.Id);
              WeakReferenceMessenger.Default.Send(response);
            },
            CancelCallback = () => {
              Log.Error("Token login cancelled by user.");
              response = MessageUtils.CreateErrorResp(MessageNameType.GenCsrResp, ErrorNameType.TokenError, "Token login cancelled by user", request.Header.Id);
              WeakReferenceMessenger.Default.Send(response);
            },
          });
        } else {
          // Regular certificate requires PIN1
          pkcs10 = this.tokenToProcess.GenerateCsr(PinType.PIN1, genCsrReq.Subject, genCsrReq.KeySpecification);

          // Send response
          if (pkcs10 != null) {
            response = MessageUtils.CreateGenCsrResp(genCsrReq.Id, pkcs10, genCsrReq.KeySpecification.KeyId, request.Header.Id);
          }
        }
      } else {
        Log.Error("No connected token found with the given token ID: {0}", genCsrReq.TokenId);
        response = MessageUtils.CreateErrorResp(MessageNameType.GenCsrResp, ErrorNameType.TokenNotFound, string.Format("No connected token found with the given token ID: {0}", genCsrReq.TokenId), request.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Processes a DownloadCertReq.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessDownloadCertReq(Message request) {
      Message response;
      DownloadCertReq downloadCertReq = request.GetBody<DownloadCertReq>();

      // Validation
      if (downloadCertReq.Certificate != null) {
        X509Certificate2 newCert = new X509Certificate2(downloadCertReq.Certificate);
        this.tokenToProcess = this.GetToken(downloadCertReq.TokenId);

        if (this.tokenToProcess != null) {
          if (downloadCertReq.Replaces != null && downloadCertReq.Replaces.Count > 0) {
            foreach (var certToReplaceData in downloadCertReq.Replaces) {
              if (certToReplaceData != null && certToReplaceData.Length > 0) {
                X509Certificate2 certToReplace = new X509Certificate2(certToReplaceData);
                this.tokenToProcess.DeleteCertificate(certToReplace);
              }
            }
          }

          this.tokenToProcess.DownloadCertificate(newCert);

          bool refreshSuccessful = WeakReferenceMessenger.Default.Send<PerformRefreshTokensRequest>();
          if (refreshSuccessful) {
            Log.Debug("Tokens refreshed successfully after new certificate was downloaded");
          } else {
            Log.Error("Failed to refresh tokens after new certificate was downloaded");
          }

          // Send Response
          response = MessageUtils.CreateDownloadCertResp(GetTokenInfo(this.tokenToProcess), request.Header.Id);
        } else {
          Log.Error("No connected token found with the given token ID: {0}", downloadCertReq.TokenId);
          response = MessageUtils.CreateErrorResp(MessageNameType.DownloadCertResp, ErrorNameType.TokenNotFound, string.Format("No connected token found with the given token ID: {0}", downloadCertReq.TokenId), request.Header.Id);
        }
      } else {
        Log.Error("Cannot process download certificate request with no certificate");
        response = MessageUtils.CreateErrorResp(MessageNameType.DownloadCertResp, ErrorNameType.ServerError, "Cannot process download certificate request with no certificate", request.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Processes a DelCertReq.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessDelCertReq(Message request) {
      Message response;
      DelCertReq delCertReq = request.GetBody<DelCertReq>();

      // Validation
      this.tokenToProcess = this.GetToken(delCertReq.TokenId);
      if (this.tokenToProcess != null) {
        X509Certificate2 certToDelete = new X509Certificate2(delCertReq.Certificate);
        this.tokenToProcess.DeleteCertificate(certToDelete);

        bool refreshSuccessful = WeakReferenceMessenger.Default.Send<PerformRefreshTokensRequest>();
        if (refreshSuccessful) {
          Log.Debug("Tokens refreshed successfully after certificate was deleted");
        } else {
          Log.Error("Failed to refresh tokens after certificate was deleted");
        }

        // Send Response
        response = MessageUtils.CreateDelCertResp(GetTokenInfo(this.tokenToProcess), request.Header.Id);
      } else {
        Log.Error("No connected token found with the given token ID: {0}", delCertReq.TokenId);
        response = MessageUtils.CreateErrorResp(MessageNameType.DelCertResp, ErrorNameType.TokenNotFound, string.Format("No connected token found with the given token ID: {0}", delCertReq.TokenId), request.Header.Id);
      }


      return response;
    }

    /// <summary>
    /// Processes a Close Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessCloseReq(Message request) {
      // Close the connection
      CardMgmtManager.Instance.Disconnect(true);

      // Send response
      return MessageUtils.CreateCloseResp(request.Header.Id);
    }

    /// <summary>
    /// Processes a Get Status Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessGetStatusReq(Message request) {
      // Previous connection was successful so we return a hard coded successful status for now
      var authenticationInfo = this.getAuthenticationInfo.Invoke();
      var certInfo = new CertificateInfo() {
        Subject = authenticationInfo.Certificate.Subject,
        Issuer = authenticationInfo.Certificate.Issuer,
        SerialNumber = authenticationInfo.Certificate.GetSerialNumberString(),
        CertificateData = authenticationInfo.Certificate.GetRawCertData(),
      };

      var administratorInfo = new AdministratorInfo() {
        ReaderId = authenticationInfo.ReaderId,
        Status = StatusType.Success,
        CertificateInfo = certInfo,
      };

      var statusInfo = new StatusInfo() {
        ConnectionStatus = ConnectionStatusType.Active,
        Administrator = administratorInfo
      };

      var connectionMode = WeakReferenceMessenger.Default.Send<GetConnectionModeRequest>().Response;
      switch (connectionMode) {
        case ConnectionModeType.SelfService:
          administratorInfo.Mode = AuthenticationModeType.SelfService;
          statusInfo.Mode = AuthenticationModeType.SelfService;
          break;
        case ConnectionModeType.CardAdministrator:
          administratorInfo.Mode = AuthenticationModeType.CardAdministrator;
          statusInfo.Mode = AuthenticationModeType.CardAdministrator;
          break;
      }

      // Send response
      return MessageUtils.CreateGetStatusResp(statusInfo, request.Header.Id);
    }

    /// <summary>
    /// Processes a ListReaders Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessListReadersReq(Message request) {
      // Validation
      ListReadersReq listReadersReq = request.GetBody<ListReadersReq>();

      // Get available readers
      ConnectionModeType mode = WeakReferenceMessenger.Default.Send<GetConnectionModeRequest>().Response;
      var tokenInfo = WeakReferenceMessenger.Default.Send<GetActiveTokenRequest>().Response;
      string tokenReader = tokenInfo.Token.GetTokenSlots()[PinType.PIN1].GetSlotInfo().SlotDescription;


      List<ReaderInfo> availableReaders;
      if (mode == ConnectionModeType.CardAdministrator) {
        // Use tokenmanager to get all available readers
        availableReaders = this.tokenManager.GetAvailableReaders(listReadersReq.OnlyProcessableCards);

        // Remove the self service reader from the list
        for (int i = availableReaders.Count - 1; i >= 0; --i) {
          if (availableReaders[i].ReaderId == tokenReader) {
            availableReaders.RemoveAt(i);
          }
        }
      } else {
        // Create artificial reader list with only the self-service token
        availableReaders = new List<ReaderInfo>() {
          new ReaderInfo() {
            HasToken = true,
            ReaderId = tokenReader,
            Type = ReaderType.Card,
            TokenId = tokenInfo.TokenSerialNumber,
          }
        };
      }

      ListReadersResp listReadersResp = new ListReadersResp();
      listReadersResp.Readers = availableReaders;

      return MessageUtils.CreateListReadersResp(listReadersResp, request.Header.Id);
    }

    /// <summary>
    /// Processes a ReAuthenticate Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessReAuthenticateReq(Message request) {
      // Request the user interface to continue re-authentication. When its result is received, a response is sent to the client.
      WeakReferenceMessenger.Default.Send(new PerformReAuthenticationRequest() {
        Request = request,
      });

      // Do not send a response immediately since the user interface will fetch the challenge, present it for the correct card, and when done the result should cause a response to be sent
      return null;
    }

    /// <summary>
    /// Processes a InitUnblockToken Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    /// <exception cref="TokenException">If an error occurs during the token operation.</exception>
    private Message ProcessInitUnblockPinReq(Message request) {
      Message response;
      FetchPukInfo fetchPukInfoCms = request.GetBody<FetchPukInfo>();

      this.tokenToProcess = this.GetToken(fetchPukInfoCms.TokenId);
      if (this.tokenToProcess != null) {
        if (Log.IsDebugEnabled) {
          Log.Debug("Token to unblock is available ({0})", this.tokenToProcess.GetSerialNumber());
        }

        List<FetchPukEntry> fetchPukEntries = new List<FetchPukEntry>();
        if (this.tokenToProcess.IsPinBlocked(PinType.PIN1)) {
          fetchPukEntries.Add(new FetchPukEntry() { PinType = PinType.PIN1, Type = UnblockType.Puk });
        }

        if (this.tokenToProcess.IsPinBlocked(PinType.PIN2)) {
          fetchPukEntries.Add(new FetchPukEntry() { PinType = PinType.PIN2, Type = UnblockType.Puk });
        }

        fetchPukInfoCms.FetchPukEntries = fetchPukEntries;

        IToken activeToken = WeakReferenceMessenger.Default.Send<GetActiveTokenRequest>().Response.Token;
        X509Certificate2 x509AuthCert = this.getAuthenticationInfo.Invoke().Certificate;
        byte[] cmsBytes = null;

        Message fetchPukMessage = MessageUtils.CreateFetchPukInfo(fetchPukInfoCms);
        byte[] dataToSign = Encoding.UTF8.GetBytes(fetchPukMessage.ToJson());

        if (CmsUtils.PrepareDelaySignCmsData(dataToSign, out byte[] hash, out DerSet signedAttributes)) {
          using IMechanism mechanism = activeToken.GetTokenSlots()[PinType.PIN1].Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
          cmsBytes = CmsUtils.GenerateDelaySignCmsData(activeToken.Sign(PinType.PIN1, x509AuthCert, hash, mechanism), dataToSign, signedAttributes, DotNetUtilities.FromX509Certificate(x509AuthCert));
        }

        if (cmsBytes != null) {
          response = MessageUtils.CreateInitUnblockPinResp(cmsBytes, request.Header.Id);
        } else {
          throw new TokenException("Failed to decrypt CMS data during unblock PIN operation");
        }
      } else {
        Log.Error("Could not find any token to unblock with the given serial number: {0}", fetchPukInfoCms.TokenId);
        response = MessageUtils.CreateErrorResp(MessageNameType.InitUnblockPinResp, ErrorNameType.TokenNotFound, "Token to unblock in request was not found", request.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Processes a UnblockToken Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>No response: it is sent when the UI answers with PerformUnblockResponse.</returns>
    /// <exception cref="TokenException">If an error occurs during the unblock operation.</exception>
    private Message ProcessUnblockPinReq(Message request) {
      ProcessUnblockPinReq processUnblockPinReq = request.GetBody<ProcessUnblockPinReq>();

      TokenInfo tokenInfo = GetTokenInfo(this.tokenToProcess);
      WeakReferenceMessenger.Default.Send(new PerformUnblockRequest() { TokenId = tokenInfo.TokenId, Request = request, EncryptedPukInfoCms = processUnblockPinReq.CmsPukInfo });

      return null;
    }

    /// <summary>
    /// Processes a InitActivateToken Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    /// <exception cref="TokenException">If an error occurs during the token operation.</exception>
    private Message ProcessInitActivateTokenReq(Message request) {
      Message response;
      FetchPukInfo fetchPukInfoCms = request.GetBody<FetchPukInfo>();

      this.tokenToProcess = this.GetToken(fetchPukInfoCms.TokenId);
      if (this.tokenToProcess != null) {
        if (Log.IsDebugEnabled) {
          Log.Debug("Token to activate is available ({0})", this.tokenToProcess.GetSerialNumber());
        }

        List<FetchPukEntry> fetchPukEntries = new List<FetchPukEntry>();

        foreach (PinType pinType in this.tokenToProcess.GetSupportedPINTypes()) {
          fetchPukEntries.Add(new FetchPukEntry() { PinType = pinType, Type = UnblockType.Puk });
        }

        fetchPukInfoCms.FetchPukEntries = fetchPukEntries;

        IToken activeToken = WeakReferenceMessenger.Default.Send<GetActiveTokenRequest>().Response.Token;
        X509Certificate2 x509AuthCert = this.getAuthenticationInfo.Invoke().Certificate;
        byte[] cmsBytes = null;

        Message fetchPukMessage = MessageUtils.CreateFetchPukInfo(fetchPukInfoCms);
        byte[] dataToSign = Encoding.UTF8.GetBytes(fetchPukMessage.ToJson());

        if (CmsUtils.PrepareDelaySignCmsData(dataToSign, out byte[] hash, out DerSet signedAttributes)) {
          using IMechanism mechanism = activeToken.GetTokenSlots()[PinType.PIN1].Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
          Log.Debug("Performing sign operation ({0})", x509AuthCert.Subject);
          var signature = activeToken.Sign(PinType.PIN1, x509AuthCert, hash, mechanism);
          Log.Debug("Signature operation completed");

          cmsBytes = CmsUtils.GenerateDelaySignCmsData(signature, dataToSign, signedAttributes, DotNetUtilities.FromX509Certificate(x509AuthCert));
        }

        if (cmsBytes != null) {
          response = MessageUtils.CreateInitActivateTokenResp(cmsBytes, request.Header.Id);
        } else {
          throw new TokenException("Failed to decrypt CMS data during activate card operation");
        }
      } else {
        Log.Error("Could not find any token to activate with the given serial number: {0}", fetchPukInfoCms.TokenId);
        response = MessageUtils.CreateErrorResp(MessageNameType.InitActivateTokenResp, ErrorNameType.TokenNotFound, "Token to activate in request was not found", request.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Processes a ActivateToken Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>No response: it is sent when the UI answers with PerformActivateTokenResponse.</returns>
    /// <exception cref="TokenException">If an error occurs during the token operation.</exception>
    private Message ProcessActivateTokenReq(Message request) {
      var processActivateTokenReq = request.GetBody<ProcessActivateTokenReq>();

      TokenInfo tokenInfo = GetTokenInfo(this.tokenToProcess);
      WeakReferenceMessenger.Default.Send(new PerformActivateTokenRequest() { TokenId = tokenInfo.TokenId, Request = request, EncryptedPukInfoCms = processActivateTokenReq.CmsPukInfo });

      return null;
    }

    /// <summary>
    /// Processes a Block Pin Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    /// <exception cref="TokenException">If an error occurs during the token operation.</exception>
    private Message ProcessBlockPinReq(Message request) {
      Message response;
      BlockPinReq blockPinReq = request.GetBody<BlockPinReq>();

      int maxLengthPin = this.GetClientConfiguration()?.MaxLengthPin ?? Constants.DefaultMaxLengthPin;
      int maxAttempts = 32;

      // Validation
      this.tokenToProcess = this.GetToken(blockPinReq.TokenId);
      if (this.tokenToProcess != null) {
        if (blockPinReq.PinTypes?.Count > 0) {
          foreach (PinType pinType in blockPinReq.PinTypes) {
            int attempts = 0;
            while (!this.tokenToProcess.IsPinBlocked(pinType)) {
              try {
                attempts++;
                string dummyPin = StringUtils.GenerateRandomNumbers(maxLengthPin);
                this.tokenToProcess.Login(pinType, StringUtils.ToSecureString(dummyPin));
                this.tokenToProcess.Logout(pinType);
                attempts = 0;
              } catch (Pkcs11Exception ee) {
                if (ee.RV == CKR.CKR_PIN_LOCKED) {
                  // Pin is blocked
                  break;
                } else if (ee.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) {
                  // Logout and reset attempts
                  this.tokenToProcess.Logout(pinType);
                  attempts = 0;
                } else if (ee.RV != CKR.CKR_PIN_INCORRECT) {
                  throw ee;
                }
              }

              if (attempts > maxAttempts) {
                throw new TokenException(string.Format("Unable to block PIN. Giving up after {0} attempts", maxAttempts));
              }
            }
          }

          response = MessageUtils.CreateBlockPinResp(GetTokenInfo(this.tokenToProcess), request.Header.Id);
        } else {
          response = MessageUtils.CreateErrorResp(MessageNameType.BlockPinResp, ErrorNameType.MessageValidation, "Block PIN request message does not contain any PINs to block", request.Header.Id);
        }
      } else {
        response = MessageUtils.CreateErrorResp(MessageNameType.BlockPinResp, ErrorNameType.TokenNotFound, "Invalid tokenId", request.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Processes a Logout Pin Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessLogoutPinReq(Message request) {
      Message response;
      LogoutPinReq logoutPinReq = request.GetBody<LogoutPinReq>();

      // Validation
      this.tokenToProcess = this.GetToken(logoutPinReq.TokenId);
      if (this.tokenToProcess != null) {
        if (logoutPinReq.PinTypes?.Count > 0) {
          foreach (PinType pinType in logoutPinReq.PinTypes) {
            this.tokenToProcess.Logout(pinType);
          }
        }

        response = MessageUtils.CreateLogoutPinResp(GetTokenInfo(this.tokenToProcess), request.Header.Id);
      } else {
        response = MessageUtils.CreateErrorResp(MessageNameType.LogoutPinResp, ErrorNameType.TokenNotFound, "Invalid tokenId", request.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Processes a GetToken Request.
    /// </summary>
    /// <param name="request">The request message to process.</param>
    /// <returns>A response (may be an error response).</returns>
    private Message ProcessGetTokenReq(Message request) {
      Message response;
      GetTokenReq getTokenReq = request.GetBody<GetTokenReq>();

      // Here we do not know for sure the type of the token the user wants information for (i.e. self service token or card administrator). In theory, token serial + smartcard reader should be enough to uniquely identify the token.
      // As a workaround, both tokens are checked for attributes 'TokenId' and 'ReaderId' in the request. The token that has both attributes defined is used. (As a sanity check, verifying that the attributes are for different tokens, when provided.)

      TokenInfo tokenInfo = null;

      // Get token
      List<IToken> availableTokens = this.tokenManager.GetAvailableTokens();
      if (availableTokens != null && availableTokens.Count > 0) {
        IToken foundToken = null;

        // Loop through all available tokens and check the serial number and reader id
        foreach (IToken token in availableTokens) {
          string readerId = token.GetTokenSlots()[PinType.PIN1].GetSlotInfo().SlotDescription;
          if (getTokenReq.TokenId != null && getTokenReq.TokenId == token.GetSerialNumber()) {
            foundToken = token;
          } else if (getTokenReq.ReaderId != null && getTokenReq.ReaderId == readerId) {
            foundToken = token;
          }

          if (foundToken != null) {
            // We found the requested token
            break;
          }
        }

        // Did we find a token ?
        if (foundToken != null) {
          tokenInfo = GetTokenInfo(foundToken);
        }
      }

      if (tokenInfo != null) {
        response = MessageUtils.CreateGetTokenResp(tokenInfo, request.Header.Id);
        response.Body = tokenInfo;
      } else {
        response = MessageUtils.CreateErrorResp(MessageNameType.GetTokenResp, ErrorNameType.TokenNotFound, "Could not read token information", request.Header.Id);
      }

      return response;
    }

    /// <summary>
    /// Gets a connected token with the given serial number.
    /// </summary>
    /// <param name="tokenId">The serial number of the token.</param>
    /// <returns>The IToken (if token is found), otherwise null.</returns>
    private IToken GetToken(string tokenId) {
      IToken foundToken = null;
      List<IToken> availableTokens = this.tokenManager.GetAvailableTokens();
      Log.Debug("Searching for token with ID {0}", tokenId);
      if (availableTokens != null && availableTokens.Count > 0) {
        foreach (IToken token in availableTokens) {
          if (tokenId == token.GetSerialNumber()) {
            Log.Debug("Token was found");
            foundToken = token;
            break;
          }
        }
      } else {
        Log.Debug("No connected token(s) available");
      }

      return foundToken;
    }

    /// <summary>
    /// Gets the client configuration.
    /// </summary>
    /// <returns>The client configuration.</returns>
    private ClientConfiguration GetClientConfiguration() {
      if (this.clientConfiguration == null) {
        this.clientConfiguration = WeakReferenceMessenger.Default.Send<GetClientConfigurationRequest>().Response;
      }

      return this.clientConfiguration;
    }

    /// <summary>
    /// Fetches token and pin information from the given token.
    /// </summary>
    /// <param name="token">The token to fetch information from.</param>
    /// <returns>Token information, or null if no token was provided.</returns>
    public static TokenInfo GetTokenInfo(IToken token) {
      TokenInfo tokenInfo = null;
      if (token != null) {
        ISlot slot = token.GetTokenSlots()[PinType.PIN1];
        tokenInfo = new TokenInfo() {
          TokenId = token.GetSerialNumber(),
          TokenContainer = TokenContainerType.HardToken,
          TokenHardware = slot?.GetTokenInfo().Model,
          PinInfos = new List<PinInfo>(),
          Certificates = new List<CertificateInfo>(),
        };

        // PIN1
        ITokenFlags pin1TryCounters = token.GetTokenFlags(PinType.PIN1);
        PinStatusType pin1Status;
        if (token.IsPukBlocked(PinType.PIN1)) {
          pin1Status = PinStatusType.PukBlocked;
        } else if (token.IsPinBlocked(PinType.PIN1)) {
          pin1Status = PinStatusType.PinBlocked;
        } else {
          pin1Status = PinStatusType.PinActive;
        }

        tokenInfo.PinInfos.Add(new PinInfo() {
          PinId = PinType.PIN1,
          Status = pin1Status,
          PinLastTry = pin1TryCounters.UserPinFinalTry,
        });

        // PIN2
        ITokenFlags pin2TryCounters = token.GetTokenFlags(PinType.PIN2);
        PinStatusType pin2Status;
        if (token.IsPukBlocked(PinType.PIN2)) {
          pin2Status = PinStatusType.PukBlocked;
        } else if (token.IsPinBlocked(PinType.PIN2)) {
          pin2Status = PinStatusType.PinBlocked;
        } else {
          pin2Status = PinStatusType.PinActive;
        }

        tokenInfo.PinInfos.Add(new PinInfo() {
          PinId = PinType.PIN2,
          Status = pin2Status,
          PinLastTry = pin2TryCounters.UserPinFinalTry,
        });

        // Certificates belonging to PIN1
        foreach (X509TokenCertificate x509TokenCertificate in token.GetCertificates(PinType.PIN1)) {
          tokenInfo.Certificates.Add(new CertificateInfo(x509TokenCertificate, null));
        }

        // Certificates belonging to PIN2
        foreach (X509TokenCertificate x509TokenCertificate in token.GetCertificates(PinType.PIN2)) {
          tokenInfo.Certificates.Add(new CertificateInfo(x509TokenCertificate, null));
        }
      }

      return tokenInfo;
    }
  }
}
