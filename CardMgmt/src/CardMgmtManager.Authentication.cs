using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using Newtonsoft.Json;
using System;

namespace CardMgmt
{
	public partial class CardMgmtManager
	{
		/// <summary>
		/// Callback function called when the card management service answers the authentication request (ConnectReq).
		/// </summary>
		/// <param name="sender">Who sent the message</param>
		/// <param name="message">The authentication response message</param>
		private void ProcessAuthenticationResponse(object sender, Message message)
		{
			try
			{
				if (Log.IsDebugEnabled) { Log.Debug("Received authentication response message: {0}", message.ToJson(NullValueHandling.Ignore)); }

				if (message.Header.Type == MessageType.Error)
				{
					ErrorInfo error = message.GetBody<ErrorInfo>();
					string errorMessage = string.IsNullOrEmpty(error?.Message) ? error?.DetailedMessage : error.Message;
					Log.Error("Card management service refused the authentication: {0}", errorMessage);
					Disconnect();
					InvokeErrorHandler(new CardMgmtServiceException(errorMessage, error));
				}
				else
				{
					Log.Info("Authentication accepted by card management service, waiting for the connection to be verified");
				}
			}
			catch (Exception e)
			{
				Log.Error("Error while processing authentication response: {0}", e.Message);
			}
		}
	}
}
