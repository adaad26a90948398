/*
 * Immutable value pairing an error code string with a message string.
 */
namespace PcOff.Core;

public sealed record ApiError(string Error, string Message);
