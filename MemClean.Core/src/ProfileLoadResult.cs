/*
 * Carries profile-load failures. InvalidProfileException pairs an error code with user-facing text
 * that also becomes the exception message, and ProfileLoadResult reports either success with a
 * document or failure with a message and an optional code.
 */
using System.Text.Json;

namespace MemClean.Core;

public sealed class InvalidProfileException : FormatException
{
    public InvalidProfileException(string errorCode, string userFriendlyMessage, Exception? innerException = null)
        : base(userFriendlyMessage, innerException)
    {
        ErrorCode = errorCode;
        UserFriendlyMessage = userFriendlyMessage;
    }

    public string ErrorCode { get; }

    public string UserFriendlyMessage { get; }
}

public sealed record ProfileLoadResult(bool IsSuccess, MemCleanProfileDocument? Document, string? UserErrorMessage, string? ErrorCode = null);
