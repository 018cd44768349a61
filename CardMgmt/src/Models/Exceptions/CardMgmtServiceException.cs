using System;

namespace CardMgmt.Models.Exceptions
{
    /// <summary>
    /// The exception that is thrown when an error occurs (i.e. that is not an PKCS#11 
    /// token related error).
    /// </summary>
    public class CardMgmtServiceException : Exception
    {
        /// <summary>
        /// The related error details from the "protocol" point of view i.e. 
        /// type, name, and message. This does not contain the actual <c>Exception</c> object.
        /// </summary>
        public ErrorInfo RelatedError { get; private set; }

        public CardMgmtServiceException()
        { }

        public CardMgmtServiceException(string message) : base(message)
        { }

        public CardMgmtServiceException(string message, Exception innerException) : base(message, innerException)
        { }

        public CardMgmtServiceException(ErrorInfo error)
            : base(error?.Message)
        {
            RelatedError = error;
        }

        public CardMgmtServiceException(string message, ErrorInfo error)
            : base(message)
        {
            RelatedError = error;
        }

        public CardMgmtServiceException(string message, ErrorInfo error, Exception innerException)
            : base(message, innerException)
        {
            RelatedError = error;
        }
    }
}
