namespace Oblatix.ManicTime.Shared;

public class NotFoundException(string message = null) : Exception(message);

public class OperationValidationException(string message = null) : Exception(message);

/// <summary>
/// Answered 404 by ProjectExceptionFilter, being a NotFoundException.
/// </summary>
public class UserNotFoundException(string message = "User not found.") : NotFoundException(message);
