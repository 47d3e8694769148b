using System;

namespace Oblatec.Core.Infrastructure
{
    /// <summary>
    /// The machine-readable category of a UserMessageException. Several spellings are used across
    /// the modules; each spelling is an alias with the same value as the name it stands for.
    /// </summary>
    public enum ErrorCode
    {
        BadRequest = 1, BAD_REQUEST = BadRequest, invalid_request = BadRequest,
        MissingInput = 2, INPUT_MISSING = MissingInput,
        InvalidInput = 3, INVALID_INPUT_PARAMETER = InvalidInput, ValidationError = InvalidInput,
        NotAuthorized = 4, NOT_AUTHORIZED = NotAuthorized, authorization_failed = NotAuthorized, AccessDenied = NotAuthorized,
        InvalidCredentials = 5, authentication_failed = InvalidCredentials,
        NotFound = 6, ENTITY_DOES_NOT_EXIST = NotFound,
        MethodNotAllowed = 7,
        NotAcceptable = 8,
        concurrent_modification = 9,
        /// <summary>ID, email or alias already in use.</summary>
        E00007 = 10,
        /// <summary>Email already used by another user.</summary>
        E00008 = 11,
        /// <summary>Alias already used by another user.</summary>
        E00014 = 12
    }

    /// <summary>
    /// An error meant for the user: a code, a message and an optional hint (details), which the
    /// API layer turns into an error answer.
    /// </summary>
    public class UserMessageException : Exception
    {
        public ErrorCode Code { get; }
        public string Details { get; }

        public UserMessageException(string message) : this(ErrorCode.BadRequest, message, "") { }

        public UserMessageException(string message, string details) : this(ErrorCode.BadRequest, message, details) { }

        public UserMessageException(ErrorCode code) : this(code, code.ToString(), "") { }

        public UserMessageException(ErrorCode code, string message, string details = "") : base(message)
        {
            Code = code;
            Details = details;
        }
    }
}
