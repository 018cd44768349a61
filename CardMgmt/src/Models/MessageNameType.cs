/*
 * Names every message a header can carry, mapped by StringEnumConverter to the wire string in each
 * EnumMember value rather than to the member name. Requests and responses mostly come in pairs,
 * one name ending in Req and its partner in Resp, while event names use upper-case wire strings
 * with underscores and have no partner. Renaming a C# member leaves the wire format as it is, but
 * editing a Value string changes what is sent and what is accepted.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CardMgmt.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageNameType {
        /// <summary>
        /// Unknown is value zero, so a header whose name was never set reads as Unknown.
        /// </summary>
        [EnumMember(Value = "Unknown")]
        Unknown,

        [EnumMember(Value = "ConnectReq")]
        ConnectReq,

        [EnumMember(Value = "ConnectResp")]
        ConnectResp,

        [EnumMember(Value = "ConnectionVerifiedReq")]
        ConnectionVerifiedReq,

        [EnumMember(Value = "ConnectionVerifiedResp")]
        ConnectionVerifiedResp,

        [EnumMember(Value = "GetStatusReq")]
        GetStatusReq,

        [EnumMember(Value = "GetStatusResp")]
        GetStatusResp,

        [EnumMember(Value = "ListReadersReq")]
        ListReadersReq,

        [EnumMember(Value = "ListReadersResp")]
        ListReadersResp,

        [EnumMember(Value = "GetTokenReq")]
        GetTokenReq,

        [EnumMember(Value = "GetTokenResp")]
        GetTokenResp,

        [EnumMember(Value = "CloseReq")]
        CloseReq,

        [EnumMember(Value = "CloseResp")]
        CloseResp,

        [EnumMember(Value = "InitCardReq")]
        InitCardReq,

        [EnumMember(Value = "InitCardResp")]
        InitCardResp,

        /// <summary>
        /// The C# member uses GenCsr casing while the wire string keeps upper-case CSR, so look
        /// messages up by Value, not by member name.
        /// </summary>
        [EnumMember(Value = "GenCSRReq")]
        GenCsrReq,

        [EnumMember(Value = "GenCSRResp")]
        GenCsrResp,

        [EnumMember(Value = "DownloadCertReq")]
        DownloadCertReq,

        [EnumMember(Value = "DownloadCertResp")]
        DownloadCertResp,

        [EnumMember(Value = "DelCertReq")]
        DelCertReq,

        [EnumMember(Value = "DelCertResp")]
        DelCertResp,

        [EnumMember(Value = "ReactivateCertReq")]
        ReactivateCertReq,

        [EnumMember(Value = "ReactivateCertResp")]
        ReactivateCertResp,

        [EnumMember(Value = "CleanCardReq")]
        CleanCardReq,

        [EnumMember(Value = "CleanCardResp")]
        CleanCardResp,

        /// <summary>
        /// Same split casing here: PIN on the wire and Pin in the member names, for both unblock
        /// pairs.
        /// </summary>
        [EnumMember(Value = "InitUnblockPINReq")]
        InitUnblockPinReq,

        [EnumMember(Value = "InitUnblockPINResp")]
        InitUnblockPinResp,

        [EnumMember(Value = "ProcessUnblockPINReq")]
        ProcessUnblockPinReq,

        [EnumMember(Value = "ProcessUnblockPINResp")]
        ProcessUnblockPinResp,

        [EnumMember(Value = "InitActivateTokenReq")]
        InitActivateTokenReq,

        [EnumMember(Value = "InitActivateTokenResp")]
        InitActivateTokenResp,

        [EnumMember(Value = "ProcessActivateTokenReq")]
        ProcessActivateTokenReq,

        [EnumMember(Value = "ProcessActivateTokenResp")]
        ProcessActivateTokenResp,


        [EnumMember(Value = "BlockPinReq")]
        BlockPinReq,

        [EnumMember(Value = "BlockPinResp")]
        BlockPinResp,

        [EnumMember(Value = "LogoutPinReq")]
        LogoutPinReq,

        [EnumMember(Value = "LogoutPinResp")]
        LogoutPinResp,

        [EnumMember(Value = "GenChallengeReq")]
        GenChallengeReq,

        [EnumMember(Value = "GenChallengeResp")]
        GenChallengeResp,

        [EnumMember(Value = "SendChallengeReq")]
        SendChallengeReq,

        [EnumMember(Value = "SendChallengeResp")]
        SendChallengeResp,

        [EnumMember(Value = "ReAuthenticateReq")]
        ReAuthenticateReq,

        [EnumMember(Value = "ReAuthenticateResp")]
        ReAuthenticateResp,

        /// <summary>
        /// FetchPukInfo and PukInfo break the Req/Resp naming; their wire strings match the model
        /// classes FetchPukInfo and PukInfo.
        /// </summary>
        [EnumMember(Value = "FetchPukInfo")]
        FetchPukInfo,

        [EnumMember(Value = "PukInfo")]
        PukInfo,

        /// <summary>
        /// From here the members end in Event while their wire strings drop that suffix and use
        /// upper case with underscores, e.g. ReaderAddedEvent is sent as READER_ADDED.
        /// </summary>
        [EnumMember(Value = "READER_ADDED")]
        ReaderAddedEvent,

        [EnumMember(Value = "READER_REMOVED")]
        ReaderRemovedEvent,

        [EnumMember(Value = "TOKEN_REMOVED")]
        TokenRemovedEvent,

        [EnumMember(Value = "TOKEN_INSERTED")]
        TokenInsertedEvent,

        [EnumMember(Value = "CARD_UNBLOCKED")]
        CardUnblockedEvent,

        [EnumMember(Value = "CARD_UNBLOCK_FAILED")]
        CardUnblockFailedEvent,

        [EnumMember(Value = "CARD_ACTIVATED")]
        CardActivatedEvent,

        [EnumMember(Value = "CARD_ACTIVATION_FAILED")]
        CardActivationFailedEvent,

        [EnumMember(Value = "CLIENT_CLOSED")]
        ClientClosedEvent,

        [EnumMember(Value = "ERROR")]
        ErrorEvent,

        /// <summary>
        /// The keep-alive member has no Event suffix in C#, though its wire string follows the
        /// upper-case event spelling.
        /// </summary>
        [EnumMember(Value = "CLIENT_KEEP_ALIVE")]
        ClientKeepAlive
    }
}
